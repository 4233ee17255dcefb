// Stand-in for the EvvoVia portal, for running the till locally: users, sessions and the shop's state, all in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Portal;

public record User(string Username, string Email, string Password);
public record Booking(int Id, string Customer, string Service, string Time);
public record Payment(int Id, string Customer, decimal Amount);
public record Line(string Name, decimal Price);
public record Sale(int Id, string? Customer, Line[] Lines, bool Cash, DateTime When) { public decimal Total => Lines.Sum(l => l.Price); }

public sealed class Store(User[] users)
{
    public static readonly Line WalkIn = new("Blow-dry", 35m); // what "Cash sale" / "Card sale" ring up
    readonly Lock gate = new();
    readonly List<Booking> bookings = [];
    readonly List<Payment> payments = [];
    readonly List<Sale> sales = [];
    readonly ConcurrentDictionary<string, User> sessions = new();
    int seq; // shared by bookings and payments so their cards sort newest first together

    public static User[] Load(string path) => JsonSerializer.Deserialize<User[]>(File.ReadAllText(path), JsonSerializerOptions.Web) ?? [];

    public User? SignIn(string method, string id, string password) => users.FirstOrDefault(u => u.Password == password &&
        (method == "email" ? string.Equals(u.Email, id, StringComparison.OrdinalIgnoreCase) : u.Username == id));

    public string Open(User u)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        sessions[token] = u;
        return token;
    }

    public User? Find(string? token) => token != null && sessions.TryGetValue(token, out var u) ? u : null;
    public void Close(string? token) { if (token != null) sessions.TryRemove(token, out _); }
    public int AddBooking(string c, string s, string t) { lock (gate) { bookings.Add(new(++seq, c, s, t)); return seq; } }
    public int AddPayment(string c, decimal a) { lock (gate) { payments.Add(new(++seq, c, a)); return seq; } }
    public bool Done(int id) { lock (gate) return bookings.RemoveAll(b => b.Id == id) > 0; }
    public Sale? Get(int id) { lock (gate) return sales.Find(s => s.Id == id); }
    public Sale? Latest() { lock (gate) return sales.LastOrDefault(); }

    public object[] Cards()
    {
        lock (gate)
            return bookings.Select(b => (b.Id, card: (object)new { kind = "booking", b.Id, b.Customer, b.Service, b.Time }))
                .Concat(payments.Select(p => (p.Id, card: (object)new { kind = "pay", p.Id, p.Customer, p.Amount })))
                .OrderByDescending(x => x.Id).Select(x => x.card).ToArray();
    }

    // No payment means the walk-in sale; null when the payment named is unknown or already paid.
    public Sale? Sell(int? paymentId, bool cash)
    {
        lock (gate)
        {
            var p = payments.Find(x => x.Id == paymentId);
            if (paymentId != null && p == null) return null;
            if (p != null) payments.Remove(p);
            var sale = new Sale(sales.Count + 1, p?.Customer, [p == null ? WalkIn : new("Salon services", p.Amount)], cash, DateTime.Now);
            sales.Add(sale);
            return sale;
        }
    }
}
