// Device stand-in for Xamarin.Forms.Platform.Android (the Android half of Xamarin.Forms 5):
// Forms.Init and FormsAppCompatActivity.LoadApplication on the headless phone. Not the real
// platform assembly: nothing is drawn; Midafen.Device's FormsPlatform does the platform's work.
using System;
using Android.Content;
using Android.OS;
using Midafen.Device;

namespace Xamarin.Forms
{
	public static class Forms
	{
		public static bool IsInitialized { get; private set; }
		public static Context Context { get; private set; }

		public static void Init(Context activity, Bundle bundle)
		{
			Context = activity;
			FormsPlatform.Init(activity);
			IsInitialized = true;
		}
	}
}

namespace Xamarin.Forms.Platform.Android
{
	/// <summary>The activity that hosts a Forms application (Xamarin.Forms' AppCompat activity).</summary>
	public class FormsAppCompatActivity : global::Android.App.Activity
	{
		enum State { None, Create, Start, Resume, Pause, Stop, Restart, Destroy }
		State _previous = State.None, _current = State.None;
		Application _application;

		protected void LoadApplication(Application application)
		{
			if (application == null) throw new ArgumentNullException(nameof(application));
			if (!Forms.IsInitialized) throw new InvalidOperationException("Call Forms.Init() before LoadApplication.");
			_application = application;
			FormsPlatform.Attach(application);
			FormsPlatform.SyncVisible();
			OnStateChanged();
		}

		void Move(State s) { _previous = _current; _current = s; OnStateChanged(); }

		void OnStateChanged()
		{
			if (_application == null) return;
			if (_previous == State.Create && _current == State.Start) _application.SendStart();
			else if (_previous == State.Restart && _current == State.Start) _application.SendResume();
			else if (_previous == State.Pause && _current == State.Stop) _application.SendSleep();
		}

		protected override void OnCreate(Bundle savedInstanceState) { base.OnCreate(savedInstanceState); Move(State.Create); }
		protected override void OnStart() { base.OnStart(); Move(State.Start); }
		protected override void OnRestart() { base.OnRestart(); Move(State.Restart); }

		protected override void OnResume()
		{
			base.OnResume();
			Move(State.Resume);
			if (_application != null) FormsPlatform.SetAppVisible(true);
		}

		protected override void OnPause()
		{
			if (_application != null) FormsPlatform.SetAppVisible(false);
			base.OnPause();
			Move(State.Pause);
		}

		protected override void OnStop() { base.OnStop(); Move(State.Stop); }

		protected override void OnDestroy()
		{
			base.OnDestroy();
			// Only the lifecycle state is recorded on destroy, whereas the Xamarin.Forms activity
			// also disposes its platform here.
			Move(State.Destroy);
		}

		protected override void OnNewIntent(Intent intent) { base.OnNewIntent(intent); }
		public override void OnConfigurationChanged(global::Android.Content.Res.Configuration newConfig) { base.OnConfigurationChanged(newConfig); }

		/// <summary>Hardware back: the top page (modal or main) handles it first; otherwise the activity finishes.</summary>
		public override void OnBackPressed()
		{
			var root = FormsPlatform.RootPage;
			if (root != null && root.SendBackButtonPressed()) return;
			base.OnBackPressed();
		}
	}
}
