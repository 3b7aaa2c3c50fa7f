/*
 * Plays a local audio file inside a Xamarin.Forms view and keeps a position slider and a "current
 * / total" label in step with playback. InitControls must run first: it creates the player, opens
 * the file stream and hooks the slider, and every handler below uses that player. Play starts a
 * half-second timer that copies the player position back to the slider and label. closeAudio stops
 * playback and releases both the player and the stream.
 */
using Plugin.SimpleAudioPlayer;
using System;
using System.IO;
using Xamarin.Forms;

namespace midafen.Controls
{
    public partial class AndroidAudioView : ContentView
    {
        /// <summary>
        /// Created by InitControls; null until then, so any handler fired earlier would fail.
        /// </summary>
        ISimpleAudioPlayer player;
        /// <summary>
        /// Kept so closeAudio can dispose it after the player is done with it.
        /// </summary>
        Stream stream;

        public AndroidAudioView()
        {
            InitializeComponent();
        }

        public void InitControls(string url)
        {
            player = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();

            stream = GetStreamFromFile(url);
            player.Load(stream);

            sliderPosition.ValueChanged += SliderPositionValueChanged;

            // The casts drop fractions, so 12.7 of 200.4 seconds shows as "12 / 200".
            lblPosition.Text = string.Format("{0} / {1}", (int)player.CurrentPosition, (int)player.Duration);
        }
        private Stream GetStreamFromFile(string filename)
        {
            return new System.IO.FileStream(filename, FileMode.Open, FileAccess.Read);
        }

        private void SliderBalanceValueChanged(object sender, ValueChangedEventArgs e)
        {
        }

        private void SliderPositionValueChanged(object sender, ValueChangedEventArgs e)
        {
            // A value equal to Duration is not sent to Seek, so a thumb dragged to the very end
            // leaves the position as it is.
            if (sliderPosition.Value != player.Duration)
            {
                player.Seek(sliderPosition.Value);
            }
        }

        private void SliderVolumeValueChanged(object sender, ValueChangedEventArgs e)
        {
        }

        private void BtnStopClicked(object sender, EventArgs e)
        {
            player.Stop();
        }

        private void BtnPauseClicked(object sender, EventArgs e)
        {
            player.Pause();
        }

        private void BtnPlayPauseClicked(object sender, EventArgs e)
        {
            if (player.IsPlaying)
            {
                player.Pause();
                btnPlayPause.Source = "play_circle.xml";
            }
            else
            {
                player.Play();
                btnPlayPause.Source = "pause_circle.xml";

                // Maximum is set only on play, which is the first point where Duration is read for
                // the slider, so its range matches the track length.
                sliderPosition.Maximum = player.Duration;
                sliderPosition.IsEnabled = player.CanSeek;

                // The timer keeps firing every 0.5 seconds while the callback returns true, so it
                // ends by itself once playback stops or pauses.
                Device.StartTimer(
                    TimeSpan.FromSeconds(0.5),
                    () => UpdatePosition());
            }
        }

        private void BtnPlayClicked(object sender, EventArgs e)
        {
            player.Play();
        }

        private bool UpdatePosition()
        {
            lblPosition.Text = string.Format("{0} / {1}s", (int)player.CurrentPosition, (int)player.Duration);
            // The handler is detached while the timer moves the slider, so this change does not go
            // back to the player as a Seek.
            sliderPosition.ValueChanged -= SliderPositionValueChanged;
            sliderPosition.Value = player.CurrentPosition;
            sliderPosition.ValueChanged += SliderPositionValueChanged;

            return player.IsPlaying;
        }

        public void closeAudio()
        {
            player.Stop();
            player.Dispose();
            // The stream is disposed after the player, which was loaded from it.
            stream.Dispose();
        }
    }
}
