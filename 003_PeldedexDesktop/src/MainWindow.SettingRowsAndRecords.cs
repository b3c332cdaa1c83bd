/*
 * Defines the private data shapes MainWindow uses for setting tiles, profile saves, firewall
 * profiles and satellite runtime replies. TileSettingEntry is a bindable row: its constructor
 * works out once, from the field kind, the choice list and the id, which editor is visible (choice
 * list, boolean toggle, the stay-on-loaded-map toggle, port copy, or plain text). After
 * construction, Value and SavedValue are its only changing state. Setting Value raises change
 * notifications for every property computed from it. The satellite records carry status and
 * lifecycle replies, each with a success flag.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Peldedex.Core.Configuration;
using Peldedex.Core.Networking;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;

namespace Peldedex.Desktop;

public partial class MainWindow : Window
{
    private sealed record ActiveFirewallProfile(string DisplayName, bool IncludesPublic);

    /// <summary>
    /// WasCancelled defaults to false, so a caller reporting a finished save can leave it out.
    /// </summary>
    private sealed record ProfileSaveResult(
        bool IsCurrent,
        string SettingName,
        string SettingValue,
        bool WasCancelled = false);

    /// <summary>
    /// Row model for a WPF settings tile; bindings read the fixed visibility flags and track Value
    /// and SavedValue through PropertyChanged.
    /// </summary>
    private sealed class TileSettingEntry : INotifyPropertyChanged
    {
        private string _value;
        /// <summary>
        /// Changes only through AcknowledgeSavedValue, so comparing it with Value can show edits
        /// not yet saved.
        /// </summary>
        private string? _savedValue;

        public TileSettingEntry(
            string id,
            string displayName,
            string value,
            bool isReadOnly,
            Cursor cursor,
            string toolTip,
            string automationHelpText,
            bool isPassword,
            GamePackageSetupFieldKind kind,
            IReadOnlyList<GameAdapterSettingChoice>? choices = null,
            bool isNetworkPort = false,
            bool isPackageDeclared = false,
            bool choicesOnly = false)
        {
            _value = value;
            // Both fields start from the same value, so a new entry has no pending edit.
            _savedValue = value;
            Id = id;
            DisplayName = displayName;
            IsReadOnly = isReadOnly;
            Cursor = cursor;
            ToolTip = toolTip;
            AutomationHelpText = automationHelpText;
            IsPassword = isPassword;
            IsBoolean = kind == GamePackageSetupFieldKind.Boolean;
            // choicesOnly forces choice mode even without choices; for example, choicesOnly true
            // with choices null gives IsChoice true, an empty Choices array and a visible choice
            // editor.
            IsChoice = choicesOnly || choices is { Count: > 0 };
            Choices = choices ?? Array.Empty<GameAdapterSettingChoice>();
            ChoiceEditorVisibility = choicesOnly || choices is { Count: > 0 }
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Ordinal comparison is case-sensitive, so "Stay-On-Loaded-Map" would not get the
            // dedicated editor.
            IsStayOnLoadedMap = string.Equals(id, "stay-on-loaded-map", StringComparison.Ordinal);
            CanEdit = !isReadOnly;
            PasswordCopyVisibility = isPassword ? Visibility.Visible : Visibility.Collapsed;
            PasswordCopyAutomationName = "Copy " + displayName;
            IsPort = NativePresentationRules.IsPortSettingId(
                id,
                isNetworkPort,
                isPackageDeclared);
            PortCopyVisibility = NativePresentationRules.IsPortSettingId(
                    id,
                    isNetworkPort,
                    isPackageDeclared)
                ? Visibility.Visible
                : Visibility.Collapsed;
            PortCopyAutomationName = "Copy " + displayName;
            // The text editor is the fallback: it shows only when the field is not choice-based,
            // not Boolean and not a port, for example a plain text field without choices.
            TextEditorVisibility = choicesOnly
                || choices is { Count: > 0 }
                || kind == GamePackageSetupFieldKind.Boolean
                || NativePresentationRules.IsPortSettingId(
                    id,
                    isNetworkPort,
                    isPackageDeclared)
                ? Visibility.Collapsed
                : Visibility.Visible;
            // The stay-on-loaded-map id is excluded here because it gets its own editor below.
            BooleanEditorVisibility = kind == GamePackageSetupFieldKind.Boolean
                && !string.Equals(id, "stay-on-loaded-map", StringComparison.Ordinal)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // This test looks only at the id, so the dedicated editor shows for that id whatever
            // the field kind is.
            StayOnLoadedMapEditorVisibility = string.Equals(
                    id,
                    "stay-on-loaded-map",
                    StringComparison.Ordinal)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public string? SavedValue => _savedValue;

        /// <summary>
        /// Leaves Value untouched and notifies only SavedValue.
        /// </summary>
        public void AcknowledgeSavedValue(string saved)
        {
            _savedValue = saved;
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(nameof(SavedValue)));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Id { get; }

        public string DisplayName { get; }

        public bool IsReadOnly { get; }

        public Cursor Cursor { get; }

        public string ToolTip { get; }

        public string AutomationHelpText { get; }

        public bool IsPassword { get; }

        public bool IsBoolean { get; }

        public bool IsChoice { get; }

        public IReadOnlyList<GameAdapterSettingChoice> Choices { get; }

        public Visibility ChoiceEditorVisibility { get; }

        public bool IsStayOnLoadedMap { get; }

        public bool CanEdit { get; }

        public Visibility PasswordCopyVisibility { get; }

        public string PasswordCopyAutomationName { get; }

        /// <summary>
        /// Has no setter and is recomputed on each read; the Value setter raises its change
        /// notification.
        /// </summary>
        public bool CanCopyPassword => IsPassword && !string.IsNullOrEmpty(Value);

        public bool IsPort { get; }

        public Visibility PortCopyVisibility { get; }

        public string PortCopyAutomationName { get; }

        /// <summary>
        /// The port is copyable only while the current text passes TryGetPortCopyValue; the parsed
        /// value is discarded here.
        /// </summary>
        public bool CanCopyPort =>
            IsPort && NativePresentationRules.TryGetPortCopyValue(Value, out _);

        public Visibility TextEditorVisibility { get; }

        public Visibility BooleanEditorVisibility { get; }

        public Visibility StayOnLoadedMapEditorVisibility { get; }

        public bool StayOnLoadedMapChecked
        {
            // Text that does not parse as a bool, such as an empty string or "yes", reads as
            // unchecked; bool.TryParse ignores case, so "True" reads as checked.
            get => bool.TryParse(Value, out bool parsed) && parsed;
            // Always writes lowercase "true" or "false" through Value, so the usual notifications
            // fire.
            set => Value = value ? "true" : "false";
        }

        public string StayOnLoadedMapChoiceText => "Return to lobby";

        public string StayOnLoadedMapStatusText =>
            StayOnLoadedMapChecked
                ? "Stay on loaded map"
                : "Return to lobby";

        public string Value
        {
            get => _value;
            set
            {
                // Skipping equal values keeps a binding that writes back the same text from
                // raising a chain of notifications.
                if (_value == value)
                {
                    return;
                }

                _value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
                // These properties are derived from Value and have no setters, so they must be
                // announced here or bound controls would show stale state.
                PropertyChanged?.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(CanCopyPassword)));
                PropertyChanged?.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(CanCopyPort)));
                PropertyChanged?.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(StayOnLoadedMapChecked)));
                PropertyChanged?.Invoke(
                    this,
                    new PropertyChangedEventArgs(nameof(StayOnLoadedMapStatusText)));
            }
        }
    }

    private sealed record SatelliteRuntimeResponse(
        bool Success,
        SatelliteRuntimeStatus Status);

    /// <summary>
    /// The profile ids are nullable, so a missing profile arrives as null rather than as an empty
    /// Guid.
    /// </summary>
    private sealed record SatelliteRuntimeStatus(
        string ComputerName,
        bool IsConnected,
        bool IsStaged,
        bool IsRunning,
        Guid? LastStageProfileId,
        Guid? ActiveProfileId);

    private sealed record SatelliteLifecycleResponse(bool Success, string Message);

    private sealed partial class ServerCardEntry : INotifyPropertyChanged
    {
        private int _shortcutNumber;
        private string? _decodedArtworkBase64;
        private ImageSource _artwork;
        /// <summary>
        /// Compile-time help text describing the update sequence (backup, stop, update and
        /// validate, restart if it was running).
        /// </summary>
        public const string UpdateGameHelp =
            "Creates a backup, stops this server when necessary, updates and validates the installed game through its update provider, then restarts it when it was previously running.";
    }
}
