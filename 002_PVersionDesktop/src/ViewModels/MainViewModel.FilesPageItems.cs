/*
 * Declares nested types for the files page: a file tile with init-only string fields that default
 * to empty, a breadcrumb record, and a filter chip whose count and on state notify bound views.
 */
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using Microsoft.Toolkit.Uwp.Notifications;
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

/// <summary>
/// Ana ekran görünüm modeli.
/// </summary>
public partial class MainViewModel : ObservableObject
{
	public sealed partial class FileTile : FilesEntry
	{
		public string Local { get; init; } = "";
		public string DepotPath { get; init; } = "";
		public string Folder { get; init; } = "";
		public string Label { get; init; } = "";
		public string Mine { get; init; } = "";
		public string LockedBy { get; init; } = "";
		public string Original { get; init; } = "";
	}

	/// <summary>
	/// First defaults to false, so a crumb is marked first only when a caller passes true.
	/// </summary>
	public sealed record Crumb(string Name, string Rel, bool First = false);

	public sealed partial class FilterChip : ObservableObject
	{
		public required string Key { get; init; }
		public required string Label { get; init; }
		/// <summary>
		/// The toolkit generates the Count and On properties from these fields, raising change
		/// notifications on each set.
		/// </summary>
		[ObservableProperty] private int count;
		[ObservableProperty] private bool on;
	}
}
