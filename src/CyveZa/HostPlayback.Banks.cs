namespace CyveZa;

internal static partial class HostPlayback {
    /// <summary>
    /// Copies the game's voice mixer, taken the first time from a control that holds a game cue.
    /// The game's mixer has one group per cue index, in index order, so slot i plays on group i.
    /// </summary>
    static Bank CreateBank() {
        if (template == null && PlayerVoicePlaybackControl.controls is { } controls) for (int i = 0; i < controls.Count && template == null; i++) { var control = controls[i]; if (control?._cue != null && !borrowed.ContainsKey(control.Pointer)) template = control._mixer; }
        if (template == null) throw new InvalidOperationException("No game voice cue to take the voice mixer from.");
        var bank = new Bank { Mixer = UnityEngine.Object.Instantiate(template) }; bank.Mixer.name = $"Host voice bank {banks.Count + 1}";
        var groups = bank.Mixer.FindMatchingGroups(string.Empty);
        for (int i = 0; i < VoiceRoster.Slots; i++) {
            var bus = new GameObject($"{bank.Mixer.name} cue {i}").AddComponent<AudioBus>(); bus.mixerGroup = groups[i]; AudioBus.S_AllMixerGroups.Add(groups[i]);
            var cue = bus.gameObject.AddComponent<SoundCue>(); cue.bus = bus; cue.index = i;
            bank.Slots.Add(new Slot { Bank = bank, Index = i, Group = groups[i], Bus = bus, Cue = cue });
        }
        SyncBank(bank); return bank;
    }
}
