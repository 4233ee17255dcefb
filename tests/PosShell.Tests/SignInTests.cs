/*
 * Runs the till's sign-in flow end to end against a shared Till fixture. Each test resets the
 * till, sometimes seeds a saved sign-in through Store, opens a PosForm and drives its sign-in card
 * by running script in the card's page. The fixture's count of POST /login requests shows how many
 * submissions happened, and Store shows what was kept. The "till" collection makes these tests run
 * one at a time against the one fixture.
 */
using PosShell;

namespace PosShell.Tests;

[Collection("till")]
public sealed class SignInTests(Till till)
{
    private int Posts => till.Requests("POST /login");

    private static string Err(PosForm f) => Till.Eval(Till.Card(f), "document.getElementById('err').textContent");

    /// <summary>
    /// The values are pasted into the script unescaped, so they must not contain a single quote.
    /// The trailing 1 gives the script a plain result.
    /// </summary>
    private static void Type(PosForm f, string id, string pw, bool keep = true)
        => Till.Eval(Till.Card(f), $"document.getElementById('id').value = '{id}'; document.getElementById('pw').value = '{pw}';"
                                 + $"document.getElementById('keep').checked = {(keep ? "true" : "false")}; document.getElementById('card').requestSubmit(); 1");

    private static bool CardShown(PosForm f) => Till.On(f, () => Till.All(f).OfType<SignInPanel>().Single().Visible);

    /// <summary>A fresh till with nothing saved, at its sign-in card once the card's page is ready.</summary>
    private PosForm OpenCard()
    {
        till.Fresh();
        var form = till.Open();
        // Typing is only useful once the page's app object exists. Eval returns JSON, so the type
        // name comes back in quotes.
        Assert.True(Till.Until(() => CardShown(form) && Till.Eval(Till.Card(form), "typeof app") == "\"object\""));
        return form;
    }

    [Fact]
    public void SavedSignIn_IsSubmittedOnce_AndLandsOnTheTill()
    {
        till.Fresh();
        Store.SaveSignIn(new Store.SignIn { Method = "email", Identifier = "DESK@salon.test", Password = "till-1234" });
        var form = till.Open();
        Assert.True(till.AtTill(form));
        Assert.Equal(1, Posts);
    }

    [Fact]
    public void RefusedSavedSignIn_ShowsTheCardWithTheSitesError_AfterOneTry()
    {
        till.Fresh();
        Store.SaveSignIn(new Store.SignIn { Identifier = "frontdesk", Password = "wrong" });
        var form = till.Open();
        // Wait for the site's own refusal text before checking the card's added note.
        Assert.True(Till.Until(() => CardShown(form) && Err(form).Contains("do not match")));
        Assert.Contains("The saved sign-in needs updating.", Err(form));
        Assert.Equal(1, Posts);
    }

    [Fact]
    public void ByHand_ABadPasswordIsClearedAndNotSaved_AGoodOneOpensTheTillAndIsSaved()
    {
        var form = OpenCard();

        Type(form, "frontdesk", "nope");
        Assert.True(Till.Until(() => Err(form).Contains("do not match")));
        // The JSON for an empty string shows that the password field was cleared.
        Assert.Equal("\"\"", Till.Eval(Till.Card(form), "document.getElementById('pw').value"));
        Assert.False(Store.HasSignIn);

        Type(form, "frontdesk", "till-1234");
        Assert.True(till.AtTill(form));
        Assert.True(Till.Until(() => Store.LoadSignIn()?.Password == "till-1234"));
        Assert.Equal("username", Store.LoadSignIn()!.Method);

        // Signed out by the portal, the till signs itself in again with what was just saved.
        Till.Eval(Till.Page(form), "document.querySelector('a[href=\"/logout\"]').click(); 1");
        // There are three posts: the bad try, the good try and the automatic sign-in after logout.
        Assert.True(Till.Until(() => Posts == 3));
        Assert.True(till.AtTill(form));
    }

    [Fact]
    public void CardMessages_AnEmptyFieldOnlyReenables_AnAtSignSignsInByEmail()
    {
        var form = OpenCard();

        Type(form, "frontdesk", "");
        Assert.True(Till.Until(() => Till.Eval(Till.Card(form), "document.getElementById('go').disabled") == "false"));
        // The pause gives any stray submit time to reach the server before zero posts is asserted.
        Thread.Sleep(500);
        Assert.Equal(0, Posts);

        Type(form, "desk@salon.test", "till-1234");
        Assert.True(till.AtTill(form));
        // An identifier containing @ is saved with method email, whereas the plain name above is
        // saved as username.
        Assert.True(Till.Until(() => Store.LoadSignIn()?.Method == "email"));
    }
}
