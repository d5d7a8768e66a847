// Stand-in for the phone (stubs/Device): `dotnet run --project stubs/Device -- [--data DIR] [--mic FILE] [--speaker FILE]`,
// then one command a line on standard input (a file of commands can be piped in).
using Obrilia.Device;

string Option(string name, string? fallback)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback!;
}

var phone = new Phone(Option("--data", "device-data"), Option("--mic", null), Option("--speaker", null));
Console.WriteLine("Commands: screen | type NAME TEXT | complete NAME | tap NAME|TEXT | select NAME INDEX | check NAME | pick NAME ITEM");
Console.WriteLine("          swipe NAME left|right | answer BUTTON | file PATH|cancel | back | link URI | wait MS | quit");
Console.Write(phone.Start());

var lastShown = string.Empty;
var busy = 0;
// Shows what changes on its own (a call ringing, a message arriving) while nobody types.
_ = Task.Run(async () =>
{
    while (true)
    {
        await Task.Delay(1000);
        if (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
            continue;
        var now = phone.Screen();
        if (now != lastShown)
            Console.Write(now);
        lastShown = now;
        Interlocked.Exchange(ref busy, 0);
    }
});

string? line;
while ((line = Console.ReadLine()) is not null)
{
    if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#'))
        continue;
    while (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
        Thread.Sleep(10);
    Console.WriteLine($"> {line.Trim()}");
    if (line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase))
        break;
    Console.Write(phone.Run(line));
    lastShown = phone.LastScreen;
    Interlocked.Exchange(ref busy, 0);
}

phone.Stop();
Environment.Exit(0);
