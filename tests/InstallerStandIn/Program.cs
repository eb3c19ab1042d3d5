// Test helper: stands in for the product's installer, which the updater downloads and runs. A managed exe, because
// Mono runs one that lacks the execute bit, as a download does. Records its arguments in <its own path>.args.
static class Program
{
    static void Main(string[] args) => System.IO.File.WriteAllText(typeof(Program).Assembly.Location + ".args", string.Join(" ", args));
}
