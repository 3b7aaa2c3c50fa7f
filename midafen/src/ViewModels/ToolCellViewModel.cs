/*
 * Backs one tool tile. Its constructor resolves the file and repository services and subscribes to
 * DownloadProgressEvent and UpdateToolIconEvent on App's aggregator. Each handler acts only on
 * messages whose id matches this tile's Id and applies its changes on the main thread. Installing,
 * NotInstalling, Uptodate and NotUptodate are kept in step by their setters. Unsubscribe must be
 * called before a tile is dropped, or it keeps receiving events.
 */
using System;
using Prism.Mvvm;
using Prism.Events;
using System.IO;
using Xamarin.Forms;
using midafen.Interfaces;
using midafen.Events;
using midafen.Models;
using MvvmHelpers;
using Cysano.Helpers;

namespace midafen.ViewModels
{
    public class ToolCellViewModel : BindableBase
    {
        string _title;
        public string Title
        {
            get
            {
                return _title;
            }

            set
            {
                SetProperty(ref _title, value);
            }
        }


        int _sortorder;
        public int SortOrder
        {
            get
            {
                return _sortorder;
            }

            set
            {
                SetProperty(ref _sortorder, value);
            }
        }


        int _id;
        public int Id
        {
            get
            {
                return _id;
            }

            set
            {
                SetProperty(ref _id, value);
            }
        }


        int _toolkitid;
        public int ToolkitId
        {
            get
            {
                return _toolkitid;
            }

            set
            {
                SetProperty(ref _toolkitid, value);
            }
        }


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


        string _tooldate;
        public string ToolDate
        {
            get
            {
                return _tooldate;
            }

            set
            {
                SetProperty(ref _tooldate, value);
            }
        }


        string _icon;
        public string Icon
        {
            get
            {
                return _icon;
            }

            set
            {
                SetProperty(ref _icon, value);
            }
        }


        string _installedversion;
        public string InstalledVersion
        {
            get
            {
                return _installedversion;
            }

            set
            {
                SetProperty(ref _installedversion, value);
            }
        }


        string _onlineversion;
        public string OnlineVersion
        {
            get
            {
                return _onlineversion;
            }

            set
            {
                SetProperty(ref _onlineversion, value);
            }
        }

        /// <summary>
        /// _uptodate starts true. NotUptodate has no field or setter of its own and is always the
        /// inverse of it.
        /// </summary>
        bool _uptodate = true;
        public bool NotUptodate
        {
            get
            {
                return !_uptodate;
            }
        }
        public bool Uptodate
        {
            get
            {
                return _uptodate;
            }

            set
            {
                SetProperty(ref _uptodate, value);
                // Because NotUptodate has no setter, bindings learn of its change only from this
                // raise.
                RaisePropertyChanged("NotUptodate");
            }
        }



        /// <summary>
        /// NotInstalling is mirrored from Installing's setter. Setting NotInstalling directly does
        /// not change Installing.
        /// </summary>
        bool _notinstalling = true;
        public bool NotInstalling
        {
            get
            {
                return _notinstalling;
            }

            set
            {
                SetProperty(ref _notinstalling, value);
            }
        }
        bool _installing;
        public bool Installing
        {
            get
            {
                return _installing;
            }

            set
            {
                // Starting an install forces Uptodate to true, so NotUptodate reads false for as
                // long as the install runs. Ending an install does not undo this here;
                // handleProgress sets Uptodate itself.
                if (value)
                {
                    this.Uptodate = true;
                    RaisePropertyChanged("Uptodate");
                }
                SetProperty(ref _installing, value);
                // This keeps NotInstalling the inverse of Installing after every assignment.
                NotInstalling = !_installing;
            }
        }

        ImageSource _imageSource;
        public ImageSource ImageSource
        {
            get { return _imageSource; }
            set { SetProperty(ref _imageSource, value); }
        }

        int _iconwidth = 60;
        public int IconWidth
        {
            get
            {
                return _iconwidth;
            }

            set
            {
                // The setter assigns the field without raising PropertyChanged, so a bound view
                // sees a new width only when it reads the property again.
                _iconwidth = value;
            }
        }

        public int CellWidth
        {
            get; set;
        }

        /// <summary>
        /// LabelHeight and FontSize have no setters, so they stay at 40 and 14.
        /// </summary>
        int _labelheight = 40;
        public int LabelHeight
        {
            get
            {
                return _labelheight;
            }
        }

        int _fontsize = 14;
        public int FontSize
        {
            get
            {
                return _fontsize;
            }
        }


        public IFileService FileService;

        public IDataRepositoryService _repo;

        /// <summary>
        /// Every tile subscribes to both events here. ToolkitViewModel calls Unsubscribe on its old
        /// tiles before replacing them.
        /// </summary>
        public ToolCellViewModel() : base()
        {
            FileService = DependencyService.Get<IFileService>();
            _repo = DependencyService.Get<IDataRepositoryService>();
            App.eventAggregator.GetEvent<DownloadProgressEvent>().Subscribe(handleProgress);
            App.eventAggregator.GetEvent<UpdateToolIconEvent>().Subscribe(handleUpdateToolIconEvent);
        }

        void handleProgress(ProgressMessage obj)
        {
            // Messages are matched on node id, because a tile's Id is set from its tool node's
            // nodeid.
            if (obj.Id == Id)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // A progress of exactly 1 ends the install and marks the tile up to date,
                    // also on a tile made after the install's earlier messages. Progress itself
                    // is not set to 1.
                    if (Installing || obj.Progress == 1)
                    {
                        if (obj.Progress == 1)
                        {
                            Installing = false;
                            Uptodate = true;
                        }
                        else
                        {
                            // Progress is copied only while an install is running and the value is
                            // below 1.
                            Progress = obj.Progress;
                        }
                    }
                    else
                    {
                        // On an idle tile, a value strictly between 0 and 1 starts the install,
                        // while 0 leaves it idle. For example, 0.3 sets Installing true, Uptodate
                        // true and NotInstalling false but leaves Progress unchanged; the next
                        // message, say 0.5, takes the first branch and sets Progress to 0.5.
                        if (obj.Progress < 1 && obj.Progress > 0)
                        {
                            Installing = true;
                        }
                    }
                });

                // The log line runs on the handler's own thread, outside the posted block, so it
                // can be written before the tile has changed.
                FileService.ConsoleWrite("ToolCellViewModel : recieved progress :Id=" + obj.Id.ToString() + ",progress=" + obj.Progress.ToString());
            }
        }

        void handleUpdateToolIconEvent(ToolItem obj)
        {
            if (obj.nodeid == Id)
            {
                Device.BeginInvokeOnMainThread(() =>
                {

                    // The icon path is the web root with the node's icon appended directly, so any
                    // separator must already be part of one of the two strings.
                    string imagepath = FileService.GetWebRoot() + obj.icon;

                    // The bundled default is used unless the icon file exists. The stream factory
                    // runs when the image loads, so the 64×64 resize happens then, not here.
                    var source = ImageSource.FromResource("default_icon.png");
                    if (FileService.Exist(imagepath))
                    {
                        source = ImageSource.FromStream(
                           () =>
                           {
                               return new MemoryStream(FileService.ResizeImage(imagepath, 64, 64));
                           });

                    }

                    ImageSource = source;

                });
            }
        }

        /// <summary>
        /// Both handlers must be detached, since the aggregator delivers to every subscribed
        /// handler.
        /// </summary>
        public void Unsubscribe()
        {
            App.eventAggregator.GetEvent<DownloadProgressEvent>().Unsubscribe(handleProgress);
            App.eventAggregator.GetEvent<UpdateToolIconEvent>().Unsubscribe(handleUpdateToolIconEvent);
        }
    }
}
