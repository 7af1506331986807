namespace CallDosCria;

internal static class Program
{
    // o primeiro argumento é o endereço do servidor; --devtools em qualquer lugar liga as ferramentas de desenvolvedor
    [STAThread]
    private static void Main(string[] args)
        => Application.Run(new MainForm(new Uri(args[0]), args.Contains("--devtools")));
}
