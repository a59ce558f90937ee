/*
 * Tests HostPlayback, which hands extra voice slots to PlayerVoicePlaybackControl instances once
 * the game cue on the stack has been taken. Each slot is a cue whose bus routes into one of twelve
 * groups on a copy of the template "Voices" mixer, so 36 slots span three copies. The constructor
 * builds the template, pushes the game cue and calls ReserveVoices. Dispose returns every control
 * through BeforeDisable and AfterDisable, calls Clear, then resets the static flags and lists the
 * plug-in keeps between tests.
 */
using System.Collections.Generic;
using System.Linq;
using CyveZa;
using Mirror;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace BigLobbies.Tests;

/// <summary>Hosting with a limit of 30 and one game cue, which the first control (game) takes from the stack.</summary>
public class HostPlaybackTests : System.IDisposable
{
    /// <summary>
    /// Template mixer; each bank copies its two parameters and twelve groups.
    /// </summary>
    readonly AudioMixer voices = new() { name = "Voices" };
    /// <summary>
    /// Every created component and its GameObject, destroyed in Dispose.
    /// </summary>
    readonly List<Object> made = new();
    readonly List<PlayerVoicePlaybackControl> controls = new();
    readonly PlayerVoicePlaybackControl game;

    public HostPlaybackTests()
    {
        // Load runs on a new, empty config folder, and the limit of 30 then replaces the loaded
        // value.
        PluginHost.Load(); Plugin.MaxConnections.Value = 30;
        VoicePatches.Ready = NetworkServer.active = true;
        voices.AddParameter("Reverb", -10); voices.AddParameter("VoicePitch", 1);
        for (int i = 0; i < 12; i++) voices.AddGroup("Voice" + i);
        // The game cue's bus uses the template's first group; taken slots are checked to point
        // into a bank copy instead.
        var bus = Make<AudioBus>(); bus.mixerGroup = voices.FindMatchingGroups("")[0];
        var cue = Make<SoundCue>(); cue.bus = bus;
        PlayerVoicePlaybackControl.cueStack.Push(cue);
        game = Control();
        HostPlayback.ReserveVoices();
    }

    /// <summary>
    /// Records both the component and its GameObject so Dispose destroys both.
    /// </summary>
    T Make<T>() where T : Component, new()
    {
        var item = new GameObject("Test").AddComponent<T>(); made.Add(item); made.Add(item.gameObject); return item;
    }

    PlayerVoicePlaybackControl Control()
    {
        // Registered in the static control list and in the local one, so Dispose can return it.
        var control = Make<PlayerVoicePlaybackControl>(); PlayerVoicePlaybackControl.controls.Add(control); controls.Add(control); return control;
    }

    PlayerVoicePlaybackControl Take()
    {
        // Fails the test at once if no slot is handed out.
        var control = Control(); Assert.True(HostPlayback.TryTake(control)); return control;
    }

    /// <summary>
    /// Returns a slot by running the before and after disable hooks in that order.
    /// </summary>
    static void Return(PlayerVoicePlaybackControl control) { HostPlayback.BeforeDisable(control); HostPlayback.AfterDisable(control); }

    public void Dispose()
    {
        // Every slot goes back before Clear, so no slot is still out when Clear runs.
        foreach (var control in controls) Return(control);
        HostPlayback.Clear();
        VoicePatches.Ready = NetworkServer.active = false;
        PlayerVoicePlaybackControl.controls.Clear(); PlayerVoicePlaybackControl.cueStack.Clear();
        made.Add(voices); made.ForEach(Object.Destroy);
    }

    [Fact]
    public void ExtraVoicesComeFromThreeBanksOf12_OnlyOnceTheGameCuesAreTaken()
    {
        // A control that asks while the game cue is still on the stack gets nothing and keeps a
        // null cue.
        var early = Control();
        Assert.False(HostPlayback.TryTake(early));
        Assert.Null(early._cue);
        Assert.True(game.TryTakeCue());

        // 36 is three banks of 12; for example i = 25 gives index 1 in the bank started by
        // taken[24].
        var taken = Enumerable.Range(0, 36).Select(_ => Take()).ToList();
        for (int i = 0; i < 36; i++)
        {
            var control = taken[i];
            Assert.Equal(i % 12, control._index);
            Assert.Same(taken[i / 12 * 12]._mixer, control._mixer);
            // Each bank is a copy, never the template itself.
            Assert.NotSame(voices, control._mixer);
            Assert.Same(control._mixer, control._cue.bus.mixerGroup.audioMixer);
            Assert.Same(control._mixer.FindMatchingGroups("")[i % 12], control._cue.bus.mixerGroup);
            // The new group is registered in AudioBus's global group list.
            Assert.Contains(control._cue.bus.mixerGroup, AudioBus.S_AllMixerGroups);
        }
        Assert.Equal(36, taken.Select(c => c._cue).Distinct().Count());
        Assert.Equal(3, taken.Select(c => c._mixer).Distinct().Count());
        // A 37th request fails: the pool ends at three banks.
        var last = Control();
        Assert.False(HostPlayback.TryTake(last));
        Assert.Null(last._cue);
    }

    [Fact]
    public void TemplateEffectsReachEveryBank_AndANewBankStartsWithThem()
    {
        game.TryTakeCue();
        var first = Take();
        // The template changes after the first bank exists, so the second bank must start from -5.
        voices.SetFloat("Reverb", -5);
        // first holds slot 0 and the next eleven fill the first bank, so the twelfth starts the
        // second bank and is the one kept.
        var second = Enumerable.Range(0, 12).Select(_ => Take()).ToList()[^1];
        Assert.NotSame(first._mixer, second._mixer);
        Assert.True(second._mixer.GetFloat("Reverb", out var start));
        Assert.Equal(-5, start);

        voices.SetFloat("Reverb", -2); voices.SetFloat("VoicePitch", 0.5f);
        // SyncEffects copies both template values into every existing bank.
        HostPlayback.SyncEffects();
        foreach (var mixer in new[] { first._mixer, second._mixer })
        {
            mixer.GetFloat("Reverb", out var reverb); mixer.GetFloat("VoicePitch", out var pitch);
            Assert.Equal((-2f, 0.5f), (reverb, pitch));
        }
    }

    [Fact]
    public void AReturnedSlotServesTheNext_AndClearWaitsForTheLastOneAndRestoresTheBudget()
    {
        // While hosting with a limit of 30 the real voice budget is 62.
        Assert.Equal(62, AudioSettings.GetConfiguration().numRealVoices);
        game.TryTakeCue();
        var first = Take();
        var cue = first._cue; var mixer = first._mixer;
        // Returning clears both references on the control.
        Return(first);
        Assert.Null(first._cue);
        Assert.Null(first._mixer);
        var next = Take();
        // The returned cue is handed out again, not rebuilt.
        Assert.Same(cue, next._cue);

        var group = cue.bus.mixerGroup;
        // Clear drops the budget to 32 at once but keeps the mixer, its cue and group alive while
        // next still holds them.
        HostPlayback.Clear();
        Assert.Equal(32, AudioSettings.GetConfiguration().numRealVoices);
        Assert.False(mixer.destroyed);
        Assert.Contains(group, AudioBus.S_AllMixerGroups);
        // The last return finishes the teardown: mixer and cue destroyed, group dropped from the
        // global list.
        Return(next);
        Assert.True(mixer.destroyed && cue.destroyed);
        Assert.DoesNotContain(group, AudioBus.S_AllMixerGroups);
    }
}
