using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>What the bridge said about a pull: how many files came, how many did not, what did not and why.
    /// Failed is a separate count from FailedFiles; this record does not enforce that they agree
    /// </summary>
    public sealed record PullReply(bool Ok, int Files, int Failed, IReadOnlyList<string> FailedFiles, bool Stopped, string? Error, string? Message);

    public sealed record HeldFile(string File, string Reason);

    public sealed record SendReply(bool Ok, int Sent, IReadOnlyList<HeldFile> Held, int NameBlocked, bool NeedsConfirm, int Blocked, string? Message, int Change);

    /// <summary>one row of a plan: where the action would land, and what it would do</summary>
    public sealed record PlannedFile(string File, string Relative, string Action);

    /// <summary>
    /// Waiting is the only optional parameter, so callers that omit it get 0; Files and Items are
    /// separate lists with nothing here tying their lengths together
    /// </summary>
    public sealed record PreviewReply(bool Ok, IReadOnlyList<string> Files, IReadOnlyList<PlannedFile> Items, string? Message, int Waiting = 0);

    /// <summary>
    /// When is kept as a string, so no date parsing or ordering happens in this record
    /// </summary>
    public sealed record BridgeRevision(int Rev, int Change, string User, string Name, string When, string Description, string Action, string ActionText);

    /// <summary>
    /// unlike the other replies, Message is not nullable here
    /// </summary>
    public sealed record HistoryReply(bool Ok, string File, string Path, IReadOnlyList<BridgeRevision> Revisions, string Message);
}
