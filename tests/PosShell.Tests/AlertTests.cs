/*
 * Checks the alert bar against the portal's waiting list. A booking and a payment show side by
 * side, each led by a bullet. A further booking turns the appointments into a count with the
 * latest one. alerts.log must hold one line per card however many times the bar is redrawn.
 */
using PosShell;

namespace PosShell.Tests;

[Collection("till")]
public sealed class AlertTests(Till till)
{
    [Fact]
    public void NewCards_ShowOnTheBarWithCounts_AndEachIsLoggedOnce()
    {
        var form = till.OpenSignedIn();
        till.Post("/api/bookings", "{\"customer\":\"Ana Ruiz\",\"service\":\"Cut & colour\",\"time\":\"Today 3:30 PM\"}");
        till.Post("/api/payments", "{\"customer\":\"Ben Ode\",\"amount\":42}");
        // The bar must contain this exact text, spacing and bullets included; the payment's 42 is
        // shown with two decimals.
        Assert.True(Till.Until(() => Till.Shows(form, "●  New appointment · Ana Ruiz · Cut & colour · Today 3:30 PM     ●  Ready to pay · Ben Ode · $42.00")));

        till.Post("/api/bookings", "{\"customer\":\"Cleo Ma\",\"service\":\"Trim\",\"time\":\"Today 4:00 PM\"}");
        Assert.True(Till.Until(() => Till.Shows(form, "2 new appointments · latest: Cleo Ma · Trim · Today 4:00 PM")));

        var log = File.ReadAllLines(Path.Combine(Store.Dir, "alerts.log"));
        // Three lines for three cards, so the redraws that follow the third card add no new
        // entries for the first two.
        Assert.Equal(3, log.Length);
        Assert.Contains(log, l => l.EndsWith("Ready to pay · Ben Ode · $42.00"));
    }
}
