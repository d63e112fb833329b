/*
 * Declares immutable reply records nested in MainViewModel for restore, team and pending-change
 * results. TeamReply and ChangesReply hold read-only lists of the smaller OnlinePerson,
 * RecentSubmit and PendingFile records.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PVersion.Desktop.Services;
using SkiaSharp;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Positional record, so two replies with equal Ok, File, Rev and Message compare equal.
    /// </summary>
    public sealed record RestoreReply(
        bool Ok,
        string File,
        int Rev,
        string Message);

    public sealed record OnlinePerson(string Name, string User, string Machine);

    public sealed record RecentSubmit(
        int Change,
        string User,
        string Name,
        string When,
        string Description,
        int FilesCount);

    /// <summary>
    /// The Online and Recent lists are exposed as IReadOnlyList, so holders of a reply cannot add
    /// or remove entries through it.
    /// </summary>
    public sealed record TeamReply(
        bool Selected,
        IReadOnlyList<OnlinePerson> Online,
        IReadOnlyList<RecentSubmit> Recent);

    /// <summary>
    /// Sendable and NameBlocked are separate flags, each set per file.
    /// </summary>
    public sealed record PendingFile(
        string File,
        string Relative,
        string Action,
        bool Sendable,
        string BlockedReason,
        bool NameBlocked);

    /// <summary>
    /// Sendable counts the Files whose Sendable flag is set; Blocked counts the files held back
    /// by their names.
    /// </summary>
    public sealed record ChangesReply(
        bool Selected,
        IReadOnlyList<PendingFile> Files,
        int Sendable,
        int Blocked);
}
