/*
 * Builds a pending changelist spec for the project's workspace and user, pipes it to `p4 change
 * -i`, and returns the new change number, or 0 when the output has no "Change N created" line.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.Services;

public sealed partial class P4Service
{
    private async Task<int> NewChange(ProjectSetting p, string description, CancellationToken ct)
    {
        var desc = description.Replace("\r", "").Trim();
        // The spec format needs every description line tab-indented, so CR characters are stripped
        // and each LF-separated line gets a leading tab.
        var lines = string.Join("\n", desc.Split('\n').Select(l => "\t" + l));
        var spec = $"Change: new\nClient: {p.Workspace}\nUser: {p.User}\nStatus: new\nDescription:\n{lines}\n";
        var r = await Run(p, spec, ct, "change", "-i");
        var m = Regex.Match(r.Out, @"Change (\d+) created");
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }

}
