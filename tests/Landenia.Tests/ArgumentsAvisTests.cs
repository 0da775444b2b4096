/*
 * Checks that notice arguments built by Pour read back through Lire to the same page and target,
 * and that Lire gives null when the target key is missing or empty, or is paired with another
 * page.
 */
using Landenia.Services;
using Xunit;

namespace Landenia.Tests;

public class ArgumentsAvisTests
{
    [Fact]
    public void Le_clic_sur_un_avis_rouvre_la_conversation_ou_le_billet_et_rien_pour_des_arguments_incomplets()
    {
        Assert.Equal(("messages", (object)new OuvrirConversation("u-julie")), ArgumentsAvis.Lire(ArgumentsAvis.Pour(new OuvrirConversation("u-julie"))));
        Assert.Equal(("billets", (object)new OuvrirBillet("b-7")), ArgumentsAvis.Lire(ArgumentsAvis.Pour(new OuvrirBillet("b-7"))));
        Assert.Null(ArgumentsAvis.Lire(new Dictionary<string, string> { ["page"] = "messages" }));
        Assert.Null(ArgumentsAvis.Lire(new Dictionary<string, string> { ["page"] = "billets", ["billet"] = "" }));
        Assert.Null(ArgumentsAvis.Lire(new Dictionary<string, string> { ["page"] = "factures", ["billet"] = "b-7" }));
    }
}
