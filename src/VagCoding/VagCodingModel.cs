using System;
using System.Collections.Generic;

namespace ElreRo.Desktop.VagCoding
{
    /// <summary>
    /// Snapshot of one analysis run; Platform is null when the VIN's platform code is not in the
    /// catalogue.
    /// </summary>
    public sealed record VagAnalysis(
        string ModuleCode, VagVinResult Vin, VagPlatform? Platform, string CodingPreview,
        IReadOnlyList<VagCell> CheckCells);

    // UI state of the VAG coding screen; the view only binds to it.
    public sealed class VagCodingModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The first module and first profile are the defaults, matching what Reset restores.
        /// </summary>
        VagModule _module = VagCodingData.Modules[0];
        VagChoice _profile = VagCodingData.Profiles[0];
        string _vin = string.Empty, _part = string.Empty, _hw = string.Empty, _sw = string.Empty;
        string _component = string.Empty, _coding = string.Empty, _asam = string.Empty, _rod = string.Empty;
        VagAnalysis? _analysis;
        string _error = string.Empty;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public IReadOnlyList<VagModule> Modules => VagCodingData.Modules;
        public IReadOnlyList<VagChoice> Profiles => VagCodingData.Profiles;

        public VagModule SelectedModule
        {
            get => _module;
            // A null or unknown module is ignored, so the selection cannot become null.
            set => SelectModule(value?.Code);
        }

        public VagChoice SelectedProfile
        {
            get => _profile;
            set
            {
                // Null is ignored and reassigning the same instance raises no notification.
                if (value is null || ReferenceEquals(value, _profile)) return;
                _profile = value;
                Raise(nameof(SelectedProfile));
            }
        }

        /// <summary>
        /// Editing an input only raises its own property; the analysis stays stale until Analyze
        /// runs again.
        /// </summary>
        public string Vin { get => _vin; set => SetField(ref _vin, value, nameof(Vin)); }
        public string PartNumber { get => _part; set => SetField(ref _part, value, nameof(PartNumber)); }
        public string Hw { get => _hw; set => SetField(ref _hw, value, nameof(Hw)); }
        public string Sw { get => _sw; set => SetField(ref _sw, value, nameof(Sw)); }
        public string Component { get => _component; set => SetField(ref _component, value, nameof(Component)); }
        public string Coding { get => _coding; set => SetField(ref _coding, value, nameof(Coding)); }
        public string Asam { get => _asam; set => SetField(ref _asam, value, nameof(Asam)); }
        public string Rod { get => _rod; set => SetField(ref _rod, value, nameof(Rod)); }

        public string VinHint => "Example: WVWZZZ1KZ9W123456";
        public string PartHint => Example(e => e.Part) ?? "Part number";
        public string HwHint => Example(e => e.Hw) ?? "HW reference";
        public string SwHint => Example(e => e.Sw) ?? "SW reference";
        public string ComponentHint => Example(e => e.Component) ?? "Component name";
        public string CodingHint => Example(e => e.Coding) ?? "Paste current module coding here";
        public string AsamHint => "Optional ASAM";
        public string RodHint => "Optional ROD";

        /// <summary>
        /// Never null: unknown codes resolve to the ABS profile.
        /// </summary>
        public VagModuleProfile Profile => VagCodingData.Profile(_module.Code);

        public IReadOnlyList<VagTag> ModuleTags
        {
            get
            {
                var tags = new List<VagTag>();
                // The first tag is highlighted, because tags.Count is zero only on the first pass.
                foreach (var tag in Profile.Tags) tags.Add(new VagTag(tag, tags.Count == 0));
                return tags;
            }
        }

        public IReadOnlyList<VagConfirmation> Confirmations => Profile.Confirmations;

        /// <summary>
        /// The ABS module shows resolved MK60EC1 bytes instead of generic VIN parts.
        /// </summary>
        public bool IsAbs => _module.Code == "03";

        public string VinSectionTitle => IsAbs ? "Resolved MK60EC1 VIN Bytes" : "Resolved VIN / Platform Signals";
        public string VinSectionChip => IsAbs ? "BYTE[01/03/05/07/09/11/13]" : "WMI + Platform + Year + Plant";

        public VagAnalysis? Analysis => _analysis;
        public bool HasAnalysis => _analysis is not null;
        public bool NoAnalysis => _analysis is null;
        public string ErrorText => _error;
        public bool HasError => _error.Length > 0;
        /// <summary>
        /// The waiting prompt shows only when there is neither a result nor an error.
        /// </summary>
        public bool ShowWaiting => _analysis is null && _error.Length == 0;
        public string PlatformText => _analysis?.Vin.PlatformCode ?? "—";
        /// <summary>
        /// With an analysis but no matched platform, the fallback text is shown; before any
        /// analysis, a dash is shown.
        /// </summary>
        public string VehicleText =>
            _analysis is not null ? _analysis.Platform?.Name ?? VagCodingData.UnknownPlatform : "—";

        public IReadOnlyList<VagCell> VinCells
        {
            get
            {
                if (_analysis is null) return Array.Empty<VagCell>();
                var cells = new List<VagCell>();
                if (IsAbs)
                {
                    foreach (var byte_ in _analysis.Vin.Mk60Bytes)
                        cells.Add(new VagCell("BYTE[" + byte_.Key + "]", byte_.Value, VagCellKind.Auto, VagCellState.Plain));
                }
                else
                {
                    foreach (var element in _analysis.Vin.VinParts)
                        cells.Add(new VagCell(element.Key, element.Value, VagCellKind.Auto, VagCellState.Plain));
                }
                return cells;
            }
        }

        public IReadOnlyList<VagTag> ExpectedModules
        {
            get
            {
                // No rows before the first analysis.
                if (_analysis is null) return Array.Empty<VagTag>();
                var modules = _analysis.Platform?.Modules;
                // An unknown platform gives two placeholder tags rather than an empty list.
                if (modules is null || modules.Count == 0)
                {
                    return new[] { new VagTag("No platform module map found", true), new VagTag("Use VCDS evidence", false) };
                }
                var tags = new List<VagTag>(modules.Count);
                // Highlights the entry whose code equals the selected module.
                foreach (var module in modules) tags.Add(new VagTag(module, module == _module.Code));
                return tags;
            }
        }

        public string CodingPreview => _analysis?.CodingPreview ?? "The coding appears here after the analysis.";

        public IReadOnlyList<VagCell> CheckCells =>
            _analysis?.CheckCells ?? Array.Empty<VagCell>();

        /// <summary>
        /// True only after an analysis that produced no check cells, so it never shows together
        /// with the waiting prompt.
        /// </summary>
        public bool ShowNothingToCheck => _analysis is not null && _analysis.CheckCells.Count == 0;

        public void SelectModule(string? code)
        {
            var module = VagCodingData.Module(code);
            if (module is null || ReferenceEquals(module, _module)) return;
            _module = module;
            // With an empty VIN the result and error are cleared rather than analysed, which would
            // only produce a VIN error.
            if (VagVin.Clean(_vin).Length == 0)
            {
                _analysis = null;
                _error = string.Empty;
                Changed();
                return;
            }
            // Otherwise re-runs the analysis so the screen matches the new module.
            Analyze();
        }

        public void Analyze()
        {
            // A failed resolve clears the old result, so stale output never sits beside a new
            // error.
            var resolved = VagVin.Resolve(_vin);
            if (!resolved.Ok)
            {
                _analysis = null;
                _error = resolved.Error;
                Changed();
                return;
            }
            _error = string.Empty;
            // Preview and checks use the coding text at this moment; later edits are not reflected
            // until the next run.
            _analysis = new VagAnalysis(
                _module.Code, resolved, VagCodingData.Platform(resolved.PlatformCode),
                VagCodingCheck.Preview(_coding), VagCodingCheck.Cells(_module.Code, _coding));
            Changed();
        }

        public void Reset()
        {
            // Assigns the fields directly, so the only notification is the single refresh from
            // Changed.
            _vin = _part = _hw = _sw = _component = _coding = _asam = _rod = string.Empty;
            _profile = VagCodingData.Profiles[0];
            _module = VagCodingData.Modules[0];
            _analysis = null;
            _error = string.Empty;
            Changed();
        }

        string? Example(Func<VagExamples, string> pick)
        {
            var examples = VagCodingData.Examples(_module.Code);
            // Prefixes "Example: "; null lets each hint fall back to its generic text.
            return examples is not null ? "Example: " + pick(examples) : null;
        }

        void SetField(ref string field, string? value, string name)
        {
            // Null from a binding is stored as empty, so the string fields are never null.
            value ??= string.Empty;
            if (string.Equals(field, value, StringComparison.Ordinal)) return;
            field = value;
            Raise(name);
        }

        void Raise(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        /// <summary>
        /// An empty property name tells WPF bindings that every property changed, refreshing all
        /// derived values at once.
        /// </summary>
        void Changed() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
    }
}
