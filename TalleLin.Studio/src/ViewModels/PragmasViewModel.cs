using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Data;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.ViewModels
{
    public sealed partial class PragmasViewModel : ObservableObject
    {
        private readonly StudioDatabase _database;
        private readonly StudioSettings _settings;
        private readonly Action<string> _status;
        /// <summary>
        /// Foreign-key state last read from the database, so Save only calls SetForeignKeys when
        /// the user's toggle differs from it.
        /// </summary>
        private bool _foreignKeysNow;

        public ObservableCollection<ReportRow> Values { get; } = [];

        public PragmasViewModel(StudioDatabase database, StudioSettings settings, Action<string> status)
        {
            _database = database;
            _settings = settings;
            _status = status;
            SynchronousModes = ["FULL", "NORMAL", "OFF"];
            Load();
            var mode = settings.OpenSynchronous.ToUpperInvariant();
            // Stored modes outside the list fall back to FULL, so the selection always matches an
            // entry; for example "normal" becomes "NORMAL", while "extra" becomes "FULL".
            OpenSynchronous = SynchronousModes.Contains(mode) ? mode : "FULL";
            OpenCacheSize = settings.OpenCacheSize.ToString(CultureInfo.InvariantCulture);
            OpenForeignKeys = settings.OpenForeignKeys;
        }

        public event EventHandler? CloseRequested;
        public IReadOnlyList<string> SynchronousModes { get; }
        [ObservableProperty] public partial bool ForeignKeys { get; set; }
        [ObservableProperty] public partial string OpenSynchronous { get; set; } = "FULL";
        [ObservableProperty] public partial string OpenCacheSize { get; set; } = string.Empty;
        [ObservableProperty] public partial bool OpenForeignKeys { get; set; }
        [ObservableProperty] public partial string? Error { get; set; }
        public string? DatabaseName => _database.DisplayName;

        [RelayCommand]
        public void Save()
        {
            // Validation runs before anything is applied: " 2000 " is accepted as 2000, while "0",
            // "-5" or "abc" set the error and leave the database and settings untouched.
            if (!int.TryParse(OpenCacheSize.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var cache) || cache <= 0)
            {
                Error = Strings.PragmasCacheInvalid;
                return;
            }

            try
            {
                if (ForeignKeys != _foreignKeysNow)
                {
                    _database.SetForeignKeys(ForeignKeys);
                }
            }
            catch (TalleLinException exception)
            {
                Error = exception.Message;
                return;
            }

            // Computed before the settings are overwritten; the mode comparison ignores case, so a
            // stored "normal" against a selected "NORMAL" does not ask for a reopen.
            var reopen = !string.Equals(_settings.OpenSynchronous, OpenSynchronous, StringComparison.OrdinalIgnoreCase) || _settings.OpenCacheSize != cache || _settings.OpenForeignKeys != OpenForeignKeys;
            _settings.OpenSynchronous = OpenSynchronous;
            _settings.OpenCacheSize = cache;
            _settings.OpenForeignKeys = OpenForeignKeys;
            _settings.Save();
            Error = null;
            _status(reopen ? Strings.PragmasSavedReopen : Strings.PragmasSaved);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        public void Load()
        {
            Values.Clear();
            try
            {
                foreach (var (name, value) in _database.Pragmas())
                {
                    Values.Add(new ReportRow(name, value));
                }

                _foreignKeysNow = _database.ForeignKeysEnabled;
                ForeignKeys = _foreignKeysNow;
                Error = null;
            }
            catch (TalleLinException exception)
            {
                Error = exception.Message;
            }
        }
    }
}
