/*
 * Backs a feedback form for a node, identified by NodeId, Url and Title. The Name and Email
 * setters validate as the user types and keep the combined NotValid flag in step. On send,
 * ValidateInput rechecks all three fields. If they pass, the host's reachability is probed, the
 * form is posted through Webservice.SendFeedback, and a response message is shown in place of the
 * input. ShowInput is always the inverse of ShowResponseMessage, and FeedbackNotSent is set to the
 * inverse whenever FeedbackSent is assigned.
 */
using System;
using System.Threading.Tasks;

using System.Linq;
using Plugin.Connectivity;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using midafen.Models;

namespace midafen.ViewModels
{
    public class FeedbackViewModel : BindableBase
    {
        /// <summary>
        /// NodeId, Url and Title are not entered by the user; they travel with the feedback as the
        /// nodeid, url and nodename fields.
        /// </summary>
        private int _nodeid;
        public int NodeId
        {
            get => _nodeid;
            set => SetProperty(ref _nodeid, value);
        }
        private string _url;
        public string Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }
        private string _title;
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                // An empty name sets NotValid at once. NotValid is cleared only when neither the
                // name nor the email flag is set. For example, typing "Ann" while EmailNotValid is
                // true leaves NotValid true.
                SetProperty(ref _name, value);
                if (string.IsNullOrEmpty(_name))
                {
                    NameNotValid = true;
                    NotValid = true;
                    RaisePropertyChanged("NotValid");
                }
                else
                {
                    NameNotValid = false;
                    RaisePropertyChanged("NotValid");
                }
                // EmailNotValid starts false, so a valid name entered before any email clears
                // NotValid until the email is typed or Send is pressed.
                if (!EmailNotValid && !NameNotValid)
                {
                    NotValid = false;
                }
                RaisePropertyChanged("NotValid");
            }
        }

        private string _email;
        public string Email
        {
            get => _email;
            set
            {
                SetProperty(ref _email, value);
                // Email format is decided by RegHelper.IsValidEmail; any value it rejects sets
                // both NotValid and EmailNotValid.
                if (!RegHelper.IsValidEmail(_email))
                {
                    NotValid = true;
                    EmailNotValid = true;

                }
                else
                {
                    EmailNotValid = false;

                }
                if (!EmailNotValid && !NameNotValid)
                {
                    NotValid = false;
                }
                RaisePropertyChanged("NotValid");
            }
        }
        private string _comment;
        public string Comment
        {
            get => _comment;
            set => SetProperty(ref _comment, value);
        }

        private string _nameplaceholdertext;
        public string NamePlaceholderText
        {
            get => _nameplaceholdertext;
            set => SetProperty(ref _nameplaceholdertext, value);
        }
        private string _emailplaceholdertext;
        public string EmailPlaceholderText
        {
            get => _emailplaceholdertext;
            set => SetProperty(ref _emailplaceholdertext, value);
        }
        private string _commentplaceholdertext;
        public string CommentPlaceholderText
        {
            get => _commentplaceholdertext;
            set => SetProperty(ref _commentplaceholdertext, value);
        }

        /// <summary>
        /// Combined flag across the fields. It is set by the Name and Email setters and by
        /// ValidateInput.
        /// </summary>
        private bool _notvalid;
        public bool NotValid
        {
            get => _notvalid;
            set => SetProperty(ref _notvalid, value);
        }
        private bool _namenotvalid;
        public bool NameNotValid
        {
            get => _namenotvalid;
            set => SetProperty(ref _namenotvalid, value);
        }
        private bool _emailnotvalid;
        public bool EmailNotValid
        {
            get => _emailnotvalid;
            set => SetProperty(ref _emailnotvalid, value);
        }
        private bool _commentnotvalid;
        /// <summary>
        /// Set only by ValidateInput, so comment errors appear on Send rather than while typing.
        /// </summary>
        public bool CommentNotValid
        {
            get => _commentnotvalid;
            set => SetProperty(ref _commentnotvalid, value);
        }

        private bool _feedbacknotsent;
        public bool FeedbackNotSent
        {
            get => _feedbacknotsent;
            set => SetProperty(ref _feedbacknotsent, value);
        }

        private bool _showresponsemessage;
        public bool ShowResponseMessage
        {
            get => _showresponsemessage;
            set
            {
                SetProperty(ref _showresponsemessage, value);
                // ShowInput has no backing field, so its change has to be raised here whenever
                // ShowResponseMessage changes.
                RaisePropertyChanged(nameof(ShowInput));
            }
        }
        public bool ShowInput
        {
            get => !_showresponsemessage;
        }

        private bool _feedbacksent;
        public bool FeedbackSent
        {
            get => _feedbacksent;
            set
            {
                SetProperty(ref _feedbacksent, value);
                // FeedbackNotSent is rewritten on every assignment to FeedbackSent, so the two
                // stay opposite.
                FeedbackNotSent = !_feedbacksent;
                RaisePropertyChanged("FeedbackNotSent");
            }
        }


        private string _nameerrormessage;
        public string NameErrorMessage
        {
            get => _nameerrormessage;
            set => SetProperty(ref _nameerrormessage, value);
        }
        private string _emailerrormessage;
        public string EmailErrorMessage
        {
            get => _emailerrormessage;
            set => SetProperty(ref _emailerrormessage, value);
        }
        private string _commenterrormessage;
        public string CommentErrorMessage
        {
            get => _commenterrormessage;
            set => SetProperty(ref _commenterrormessage, value);
        }

        private string _responsemessage;
        public string ResponseMessage
        {
            get => _responsemessage;
            set => SetProperty(ref _responsemessage, value);
        }


        public Xamarin.Forms.Command SendCommand { get; set; }
        public Xamarin.Forms.Command CloseCommand { get; set; }


        public FeedbackViewModel()
        {
            // The send lambda is awaited inside the command, so ShowResponseMessage is set only
            // after the web request completes.
            SendCommand = new Xamarin.Forms.Command(async () => await handleSendCommand());
            CloseCommand = new Xamarin.Forms.Command(handleCloseCommand);

            NameErrorMessage = "Please enter name";
            EmailErrorMessage = "Please enter valid email";
            CommentErrorMessage = "Please enter comment";
            ResponseMessage = "Feedback sent";
            NotValid = false;
            // Assigning false here also sets FeedbackNotSent to true through the FeedbackSent
            // setter.
            FeedbackSent = false;
            ShowResponseMessage = false;

        }

        /// <summary>
        /// handles close command event to modal view
        /// </summary>
        public void handleCloseCommand()
        {
        }


        /// <summary>
        /// handles send command event to modal view
        /// </summary>
        private async Task handleSendCommand()
        {
            // Hides any earlier response first. If validation then fails, the input form stays
            // visible with the error flags set.
            ShowResponseMessage = false;
            if (ValidateInput())
            {
                NotValid = false;

                // Uses the same host probe as the toolkit reload: port 80 with a 2000 ms timeout.
                var isConnected = await CrossConnectivity.Current.IsRemoteReachable("toolkit-content.example", 80, 2000);

                if (isConnected)
                {
                    // Name, Email and Comment have already passed validation. Url and Title may be
                    // null, so they are sent as empty strings.
                    var success = await Webservice.SendFeedback(new FeedbackFormModel()
                    {
                        fields =
                        {
                            new @field { alias = "name", label = "Name", value = this.Name },
                            new @field { alias = "email", label = "E-mail",  value = this.Email },
                            new @field { alias = "comment", label = "Comment",  value = this.Comment },
                            new @field { alias = "nodeid", label = "nodeid",  value = this.NodeId.ToString() },
                            new @field { alias = "url", label = "url",  value = string.IsNullOrEmpty(Url) ? "" : Url },
                            new @field { alias = "nodename", label = "NodeTitle",  value = string.IsNullOrEmpty(Title) ? "" : Title }
                        },
                        subject = string.Format("App feedback from '{0}'", "toolkit-content.example")
                    });

                    if (success)
                    {
                        FeedbackSent = true;
                        ResponseMessage = "Feedback sent";
                    }
                    else
                    {
                        FeedbackSent = false;
                        ResponseMessage = "Error, feedback not sent.";
                    }
                }
                else
                {
                    FeedbackSent = false;
                    ResponseMessage = "No network available, feedback not sent.";
                }
                // Reached for success, for server failure and for no network alike. Only a
                // validation failure skips showing the response.
                ShowResponseMessage = true;
            }
        }

        /// <summary>
        /// Every field is checked even after one fails, so each field's flag is refreshed. For
        /// example, an empty comment, name "Jo" and email "x" give CommentNotValid and
        /// EmailNotValid true, NameNotValid false, and a result of false. A comment equal to
        /// CommentPlaceholderText counts as empty.
        /// </summary>
        private bool ValidateInput()
        {

            bool valid = true;

            if (string.IsNullOrEmpty(Comment) || Comment == CommentPlaceholderText)
            {
                valid = false;
                CommentNotValid = true;
            }
            else
            {
                CommentNotValid = false;
            }
            if (string.IsNullOrEmpty(Name))
            {
                valid = false;
                NameNotValid = true;
            }
            else
            {
                NameNotValid = false;
            }
            if (!RegHelper.IsValidEmail(Email))
            {
                valid = false;
                EmailNotValid = true;
            }
            else
            {
                EmailNotValid = false;
            }

            if (!valid)
            {
                NotValid = true;
            }
            else
            {
                NotValid = false;
            }

            return valid;
        }
    }
}
