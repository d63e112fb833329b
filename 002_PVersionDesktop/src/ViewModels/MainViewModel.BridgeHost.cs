/*
 * Adapts the main view model to the bridge's IHost interface, so an outside caller can trigger the
 * same operations as the UI. It also defines small records for replies, help entries and chat
 * messages. BridgeHost holds one MainViewModel and forwards each interface method to a matching
 * Bridge method on it, routed through the Avalonia UI-thread dispatcher. Synchronous handlers are
 * wrapped in completed tasks so that every forward has the same shape. HelpItem and ChatBubble
 * only add computed properties for views to bind to.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using PVersion.Desktop.Services;
using static PVersion.Desktop.Services.Bridge;
using static PVersion.Desktop.Services.Guide;
using PVersion.Desktop.Views;

namespace PVersion.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{

    /// <summary>
    /// This is a positional record, so callers that build it by position must follow this exact
    /// parameter order.
    /// </summary>
    public sealed record FileReply(bool Selected, string Rel, string File, int HaveRev, int HeadRev, bool Changed, string Status, string StatusText, int StatusRev, string StatusBy, int OpenNotes, string HeldBy, bool Locked, string Message);


    public sealed record MarkReply(bool Ok, string Rel, int Rev, string Status, string StatusText, string Message);


    // -----------------------------------------------------------------
    // The RPC adapter that lets an editor drive the same verbs.
    // -----------------------------------------------------------------

    public sealed class BridgeHost : IHost
    {
        private readonly MainViewModel _vm;
        /// <summary>
        /// The view model is set once here, and every call below runs against this same instance.
        /// </summary>
        public BridgeHost(MainViewModel vm) => _vm = vm;

        // Every call lands on the Avalonia UI thread.
        private static Task<Reply> OnUi(Func<Task<Reply>> f) => Dispatcher.UIThread.InvokeAsync(f);

        /// <summary>
        /// InvokeAsync with a task-returning delegate yields the inner task's result. Because of
        /// this, async handlers finish before the reply completes, and not merely when they are
        /// started.
        /// </summary>
        public Task<Reply> Ping() => OnUi(() => Task.FromResult(_vm.BridgePing()));

        public Task<Reply> Status(string uproject)
            => OnUi(() => Task.FromResult(_vm.BridgeStatusFor(uproject)));

        public Task<Reply> Pull(string uproject)
            => OnUi(() => _vm.BridgePullAsync(uproject));

        public Task<Reply> Send(string uproject, SendRequest request)
            => OnUi(() => _vm.BridgeSendAsync(uproject, request));

        public Task<Reply> Focus(string uproject, string tab)
            => OnUi(() => Task.FromResult(_vm.BridgeFocus(uproject, tab)));

        public Task<Reply> PullPreview(string uproject)
            => OnUi(() => _vm.BridgePullPreviewAsync(uproject));

        public Task<Reply> History(string uproject, string file)
            => OnUi(() => _vm.BridgeHistoryAsync(uproject, file));

        public Task<Reply> Restore(string uproject, RestoreRequest request)
            => OnUi(() => _vm.BridgeRestoreAsync(uproject, request));

        public Task<Reply> Team(string uproject)
            => OnUi(() => _vm.BridgeTeamAsync(uproject));

        public Task<Reply> Changes(string uproject, bool fresh)
            => OnUi(() => _vm.BridgeChangesAsync(uproject, fresh));

        public Task<Reply> FileInfo(string project, string file)
            => OnUi(() => _vm.BridgeFileAsync(project, file));

        public Task<Reply> Mark(string project, MarkRequest request)
            => OnUi(() => _vm.BridgeMarkAsync(project, request));

        public Task<Reply> Review(string project, string file)
            => OnUi(() => _vm.BridgeReviewAsync(project, file));
    }


    /// <summary>
    /// Passes the wrapped Entry's members through as read-only properties, so a view can bind to
    /// them directly.
    /// </summary>
    public sealed record HelpItem(Entry Entry, string ActionLabel)
    {
        public string Title => Entry.Title;
        public string Explanation => Entry.Explanation;
        public string Steps => Entry.StepsPretty;
        public bool HasAction => Entry.HasAction;
    }


    /// <summary>
    /// Action defaults to an empty string, so HasAction is false unless an action is given. A null
    /// Action is treated the same way. Mine is true only when Role is exactly "user", compared
    /// case-sensitively.
    /// </summary>
    public sealed record ChatBubble(string Role, string Text, string? Action = "", string? ActionLabel = "")
    {
        public bool Mine => Role == "user";
        public bool HasAction => !string.IsNullOrEmpty(Action);
    }
}
