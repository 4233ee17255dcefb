using PosShell;

namespace PosShell.Tests;

[Collection("till")]
public sealed class KioskTests(Till till)
{
    // The same portal under another host name: off the till's own host.
    private string Elsewhere => $"https://127.0.0.1:{till.Port}/artist/dashboard";
    private bool Reached(string request) => till.PortalLog.Contains("\nGET " + request + " ");

    [Fact]
    public void KioskOn_CancelsOtherHosts_OpensOwnPopups_AndFoldsTheLoginPopupIntoTheTill()
    {
        var form = till.OpenSignedIn();
        var page = Till.Page(form);

        Till.Eval(page, $"location.href = '{Elsewhere}'; 1");
        Thread.Sleep(1500);
        Assert.False(Reached("/artist/dashboard"));
        Assert.StartsWith(till.BaseUrl + "/artist/pos", Till.Source(page));
        Assert.False(Till.Shows(form, "did not load"));

        Till.Eval(page, "document.querySelector('a[href=\"/artist/popup\"]').click(); 1");
        PopupForm? popup = null;
        Assert.True(Till.Until(() => (popup = till.Forms<PopupForm>().FirstOrDefault()) != null));
        Assert.True(Till.Until(() => Till.Source(popup!.Web) == till.BaseUrl + "/artist/popup"));
        Assert.Equal("MelmeLio", Till.On(popup!, () => popup!.Text));
        Till.Eval(popup!.Web, "window.close(); 1");
        Assert.True(Till.Until(() => till.Forms<PopupForm>().Count == 0));

        var logins = till.Requests("GET /login ");
        // Clicked after the script returns: the till's page leaves for the sign-in while the pop-up's opener still waits.
        Till.Eval(page, "setTimeout(() => document.querySelector('a[href=\"/login\"]').click()); 1");
        Assert.True(Till.Until(() => till.Requests("GET /login ") > logins));
        Assert.Empty(till.Forms<PopupForm>());
    }

    [Fact]
    public void KioskOff_LetsEverythingThrough_ButTheSavedSignInAndTheDrawerStayWithThePortal()
    {
        var form = till.OpenSignedIn(p => { p.Kiosk = false; p.ReceiptPrinter = Till.Munbyn; });
        var page = Till.Page(form);
        var (posts, homes) = (till.Requests("POST /login"), till.Requests("GET /artist/pos "));
        Till.Eval(page, $"location.href = '{Elsewhere}'; 1");
        // Not signed in there, the other host answers with its own login page, which gets no saved sign-in;
        // the first page after the sign-in is sent to the till once, as ever.
        Assert.True(Till.Until(() => Reached("/artist/dashboard") && till.Requests("GET /artist/pos ") > homes));
        Assert.Equal(posts, till.Requests("POST /login"));

        // Its page is not heard on the drawer; the keys are the person's own on any page.
        Till.Eval(page, $"location.href = 'https://127.0.0.1:{till.Port}/forgot-password'; 1");
        Assert.True(Till.Until(() => Till.Source(page).EndsWith("/forgot-password")));
        Till.Eval(page, "chrome.webview.postMessage('pos:drawer'); chrome.webview.postMessage('pos:home'); 1");
        Assert.True(till.AtTill(form));
        Thread.Sleep(1000);
        Assert.Empty(File.ReadAllBytes(Till.PrinterOut));
    }
}
