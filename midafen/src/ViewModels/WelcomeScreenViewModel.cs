/*
 * Tracks download progress on the welcome screen. handleProgress acts only on messages for the
 * node set in Settings.AutoDownloadNodeId: it stores the fraction and a whole-percent text. When
 * the download completes while AllowContinue is true, it posts App.ContinueAfterWelcome to the
 * main thread.
 */
using System;
using System.Globalization;
using midafen.Models;

namespace midafen.ViewModels
{
    public class WelcomeScreenViewModel : ViewModelBase
    {
        float _progress;
        public float Progress
        {
            get
            {
                return _progress;
            }

            set
            {
                SetProperty(ref _progress, value);
            }
        }

        string _progressString = "0%";
        public string ProgressString
        {
            get
            {
                return _progressString;
            }

            set
            {
                SetProperty(ref _progressString, value);
            }
        }

        bool _allowContinue;
        public bool AllowContinue
        {
            get
            {
                return _allowContinue;
            }

            set
            {
                SetProperty(ref _allowContinue, value);
            }
        }

        public void handleProgress(ProgressMessage obj)
        {
            if (obj.Id == midafen.Helpers.Settings.AutoDownloadNodeId)
            {
                // Progress and ProgressString are set on the calling thread; only the continuation
                // is posted to the main thread.
                Progress = obj.Progress;

                // Pattern 1 puts the percent sign right after the number, and "P0" rounds to whole
                // percent. For example, 0.456 gives "46%" and 1 gives "100%".
                NumberFormatInfo percentFormat = new NumberFormatInfo() { PercentPositivePattern = 1, PercentNegativePattern = 1 };
                ProgressString = obj.Progress.ToString("P0", percentFormat);



                // The continuation needs Progress to equal exactly 1 and AllowContinue to be true
                // when that message arrives. If AllowContinue is still false at that moment, the
                // message does not continue.
                if (obj.Progress == 1 && _allowContinue)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        await App.ContinueAfterWelcome();
                    });
                }
            }
        }
    }
}
