using System.Windows.Forms;
using KioskViewer.Forms;

namespace KioskViewer;

internal static class Program
{
    /// <summary>
    /// Sin argumentos: el Viewer. Arranque directo desde el panel web:
    /// --relay URL --id ID --password P [--auto-connect] [--name TOTEM].
    /// --agent: el agente de pantalla del tótem.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        if (Array.IndexOf(args, "--agent") >= 0) { KioskViewer.Agent.AgentProgram.Run(args); return; }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new ViewerForm(Arg(args, "--relay"), Arg(args, "--id"), Arg(args, "--password"),
            Array.IndexOf(args, "--auto-connect") >= 0, Arg(args, "--name")));
    }

    /// <summary>El valor que sigue a <paramref name="name"/> en la línea de comandos, o null.</summary>
    internal static string? Arg(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
