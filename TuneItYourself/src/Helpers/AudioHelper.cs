/*
 * Loads the Beep and Chime sounds from embedded resources into one reusable player each when
 * constructed, then plays them on request. Play does nothing while Enabled is false. A sound whose
 * loading threw is never added to _players, so playing it does nothing.
 */
using Plugin.SimpleAudioPlayer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xamarin.Forms;

namespace TuneItYourself.Helpers
{
    public class AudioHelper
    {
        public bool Enabled { get; set; } = true;
        public enum Sound { Beep, Chime }
        private Dictionary<Sound, ISimpleAudioPlayer> _players = new Dictionary<Sound, ISimpleAudioPlayer>();
        public AudioHelper()
        {
            CacheSound(Sound.Beep);
            CacheSound(Sound.Chime);
        }
        private Stream GetStreamFromFile(string filename)
        {
            // Resources are looked up in the assembly that holds App, under the prefix
            // TuneItYourself.Resources.
            var assembly = typeof(App).GetTypeInfo().Assembly;
            return assembly.GetManifestResourceStream("TuneItYourself.Resources." + filename);
        }
        private void CacheSound(Sound sound)
        {
            try
            {
                if (_players.ContainsKey(sound))
                    return;
                // The file name comes from the enum name, so Sound.Chime loads
                // TuneItYourself.Resources.chime.wav; a new Sound member needs a resource named to
                // match.
                var filename = sound.ToString().ToLower() + ".wav";
                var player = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
                player.Loop = false;
                player.Load(GetStreamFromFile(filename));
                _players.Add(sound, player);
            }
            catch (Exception)
            {
            }

        }
        public void Play(Sound sound)
        {
            try
            {
                if (!Enabled)
                    return;
                ISimpleAudioPlayer player;
                if (!_players.TryGetValue(sound, out player))
                    return;
                player?.Play();
            }
            catch (Exception)
            {
            }

        }
    }
}
