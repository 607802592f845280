/*
 * Shows the saved bookmarks as a list or a three-column grid, with search, multi-selection,
 * sharing and deletion, a navigation drawer and in-app purchase gating. Each resume runs a
 * background pipeline: disclaimer acceptance, then the storage permission request, directory
 * creation and a newest-first load from BookmarksProvider. A UI-thread continuation then builds or
 * refreshes the nested BookmarksAdapter and shows one-off tip dialogs. The adapter holds every row
 * in ListItems and the displayed rows in FilteredData, and every position used by clicks, the
 * shared SparseBooleanArray selection and removal indexes FilteredData. Purchase callbacks set the
 * static IsPurchased flag and the drawer entries that depend on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Widget;
using ImageViews.Rounded;
using com.Drabelix.ZoomFI.App.Services;
using IAP;
using Newtonsoft.Json;
using Plugin.CurrentActivity;
using Drabelix.Xamarin.Common.UI;
using Drabelix.Xamarin.Common.UI.Device;
using Xamarin.Essentials;
using ActionMode = Android.Support.V7.View.ActionMode;
using AlertDialog = Android.App.AlertDialog;
using GravityCompat = Android.Support.V4.View.GravityCompat;
using PopupMenu = Android.Support.V7.Widget.PopupMenu;
using SearchView = Android.Support.V7.Widget.SearchView;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace com.Drabelix.ZoomFI.App
{
    /// <summary>
    /// Orientation and screen-size changes are declared as handled here, so rotation does not
    /// recreate the activity and OnCreate, including the rate-us counter, does not rerun on
    /// rotation; SingleTop reuses the instance when it is already on top.
    /// </summary>
    [Activity(Label = "@string/app_name",
        Theme = "@style/AppThemeDefaultNoActionBar",
        MainLauncher = true,
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize,
        LaunchMode = LaunchMode.SingleTop)]
    public class MainActivity : AppCompatActivity, NavigationView.IOnNavigationItemSelectedListener, ActionMode.ICallback
    {
        /// <summary>
        /// Package checked with CommonUtils.IsPackageInstalled to decide whether the drawer offers
        /// it, and handed to CommonUtils.RateApp when that entry is tapped.
        /// </summary>
        private const string DrabelixViewerPackageName = "com.Drabelix.CallRecordingUI.App";

        /// <summary>
        /// Bundle key that carries the grid or list choice across recreation, written in
        /// OnSaveInstanceState and read in OnCreate.
        /// </summary>
        private const string GridViewParameter = "GridViewParameter";
        /// <summary>
        /// Number of columns used each time a GridLayoutManager is created, in OnCreate and when
        /// switching to grid mode.
        /// </summary>
        private const int SpanCount = 3;

        private CoordinatorLayout _rootView;
        private RecyclerView _recyclerView;
        private RecyclerView.LayoutManager _layoutManager;
        private NavigationView _navigationView;
        private BookmarksAdapter _adapter;

        /// <summary>
        /// Full bookmark list, sorted newest first. It stays null until the first load, and loads
        /// and deletions replace it with a new list rather than editing it. The adapter is handed
        /// this same instance, so sorting it through either side reorders both.
        /// </summary>
        private List<Bookmark> _bookmarks;
        /// <summary>
        /// Set while a resume pipeline is running so that a second OnResume, such as one after a
        /// permission dialog closes, returns early instead of starting another load. The UI
        /// continuation clears it.
        /// </summary>
        private bool _checkPermissionInProgress;
        private const int RequestAppPermissions = 1;

        /// <summary>
        /// Static so other code can read it. Only OnIsPurchaseResult and OnConsumePurchaseResult
        /// set it, and the download-media drawer entry checks it.
        /// </summary>
        public static bool IsPurchased;
        /// <summary>
        /// Evaluated on every read: true only while a file with that name exists in
        /// AppUtils.AppDir. It decides whether the consume-purchase drawer entry can appear.
        /// </summary>
        private static bool IsInDebug => System.IO.File.Exists(System.IO.Path.Combine(AppUtils.AppDir, "dbg.on"));

        /// <summary>
        /// Selection state shared with the adapter. Keys are positions in the adapter's
        /// FilteredData, and deselection deletes the key, so Size() equals the number of selected
        /// rows.
        /// </summary>
        private SparseBooleanArray _sparseBooleanArray;
        /// <summary>
        /// Non-null only while the contextual action bar is shown; while it is, a normal item click
        /// toggles selection instead of opening details.
        /// </summary>
        private ActionMode _actionMode;
        /// <summary>
        /// Count entry from the action-mode menu, captured in OnCreateActionMode and retitled by
        /// UpdateActionMode after every selection change.
        /// </summary>
        private IMenuItem _actionItemsCountMenuItem;

        /// <summary>
        /// Remembers whether the last select-all tap selected or cleared, so the same action
        /// alternates; OnDestroyActionMode resets it.
        /// </summary>
        private bool _isSelectAll;

        /// <summary>
        /// Mirrors the stored disclaimer preference during a resume, and is read by the
        /// continuation to decide whether to close the app.
        /// </summary>
        private bool _disclaimerAccepted;
        /// <summary>
        /// These flags are raised when their dialog opens and lowered by its OK button, so repeated
        /// resumes do not stack copies; an open deprecated-app warning also holds back the share
        /// tip.
        /// </summary>
        private bool _tipDialogDisplayed;
        private bool _deprecatedZoomDialogDisplayed;

        /// <summary>
        /// Live search text, saved across recreation. _stateSearchTerm keeps the restored value so
        /// OnCreateOptionsMenu can put it back into the search box.
        /// </summary>
        private string _searchTerm;
        private string _stateSearchTerm;
        private SearchView _searchView;
        private IMenuItem _searchMenuItem;
        private IMenuItem _buyAppMenuItem;
        private IMenuItem _consumeAppMenuItem;
        private IMenuItem _gridViewMenuItem;
        private IMenuItem _listViewMenuItem;
        private IMenuItem _tryDrabelixViewerMenuItem;
        private IMenu _actionModeMenu;

        private TextView _emptyView;
        private LinearLayout _loadingView;
        private SwipeRefreshLayout _swipeToRefresh;
        private View _viewDisableLayout;
        /// <summary>
        /// Created just before each permission request and completed by OnRequestPermissionsResult,
        /// which unblocks CheckGetPermissions.
        /// </summary>
        private TaskCompletionSource<bool> _permissionsTcs;

        /// <summary>
        /// Theme setting captured at creation; OnResume recreates the activity when the stored
        /// setting no longer matches.
        /// </summary>
        private bool _displayDarkTheme;
        private bool _inGridView;

        /// <summary>
        /// Raised while the rate-us dialog is open and lowered by each of its three buttons.
        /// </summary>
        private bool _rateUsDialogDisplayed;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The theme must be set before base.OnCreate and SetContentView so the inflated views
            // pick it up.
            SetTheme(LocalUtils.GetAppTheme());
            base.OnCreate(savedInstanceState);

            // Xamarin.Essentials needs this before Preferences, Share or its permission handling
            // are used by this activity.
            Platform.Init(this, savedInstanceState);

            SetContentView(Resource.Layout.ActivityMain);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.SetBackgroundResource(LocalUtils.GetToolbarThemeColor());
            SetSupportActionBar(toolbar);

            // Registers this activity with the CurrentActivity plugin so code relying on that
            // plugin can reach the foreground activity.
            CrossCurrentActivity.Current.Activity = this;

            var drawer = FindViewById<Android.Support.V4.Widget.DrawerLayout>(Resource.Id.drawer_layout);
            // The toggle links the toolbar's navigation button to the drawer; SyncState draws the
            // icon to match the drawer's current open or closed state.
            var toggle = new ActionBarDrawerToggle(this, drawer, toolbar, Resource.String.navigation_drawer_open, Resource.String.navigation_drawer_close);
            drawer.AddDrawerListener(toggle);
            toggle.SyncState();

            _navigationView = FindViewById<NavigationView>(Resource.Id.nav_view);
            _navigationView.SetNavigationItemSelectedListener(this);

            // The foreground service is started from here only below Android 10 and only while
            // LocalUtils reports the app as enabled.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Q && LocalUtils.IsAppEnabled())
            {
                ZoomForegroundService.Start(this);
            }

            _buyAppMenuItem = _navigationView.Menu.FindItem(Resource.Id.nav_premium_version);
            _consumeAppMenuItem = _navigationView.Menu.FindItem(Resource.Id.nav_premium_version_consume);
            _tryDrabelixViewerMenuItem = _navigationView.Menu.FindItem(Resource.Id.nav_try_drabelix_viewer);

            // Shown only when the manufacturer string, lowercased, equals "samsung" and that
            // package is not installed yet.
            _tryDrabelixViewerMenuItem.SetVisible(Build.Manufacturer.ToLower() == "samsung" && CommonUtils.IsPackageInstalled(this, DrabelixViewerPackageName) == false);

            // Only a recreation brings a saved bundle. It restores the query and the grid flag
            // before the layout manager is chosen below.
            if (savedInstanceState != null)
            {
                _searchTerm = savedInstanceState.GetString("query");
                _stateSearchTerm = _searchTerm;
                _inGridView = savedInstanceState.GetBoolean(GridViewParameter, false);
            }

            _sparseBooleanArray = new SparseBooleanArray();

            _recyclerView = FindViewById<RecyclerView>(Resource.Id.list_activity_recycler_view);
            // Picks the layout from the restored flag: three columns in grid mode, otherwise a
            // vertical list.
            _layoutManager = _inGridView ? new GridLayoutManager(this, SpanCount) : new LinearLayoutManager(this);
            _recyclerView.SetLayoutManager(_layoutManager);

            _emptyView = FindViewById<TextView>(Android.Resource.Id.Empty);
            _loadingView = FindViewById<LinearLayout>(Resource.Id.list_activity_loading_layout);

            // Overlay that covers the list while a swipe refresh runs, so rows cannot be tapped or
            // selected mid-reload; DisableUserSelection toggles it.
            _viewDisableLayout = FindViewById(Resource.Id.list_activity_view_disable_layout);


            _swipeToRefresh = FindViewById<SwipeRefreshLayout>(Resource.Id.swipeToRefresh);
            // A pull first blocks input with the overlay and then reloads. RefreshBookmarks lifts
            // the overlay and stops the spinner when it finishes.
            _swipeToRefresh.Refresh += (sender, e) =>
            {
                DisableUserSelection(true);
                RefreshBookmarks();
            };

            // Stored here so OnResume can compare it with the live setting and recreate the
            // activity after a theme change.
            _displayDarkTheme = LocalUtils.DisplayDarkTheme();


            if (_displayDarkTheme == false)
            {
                CommonUtils.SetLightTheme(this);
            }

            // A counter of -1 turns the prompt off for good; rate or No in the dialog stores it.
            // Any other value is raised on each creation and the dialog appears once it passes 5.
            // Starting from 0, creations store 1 to 6 and the sixth shows the dialog; "later"
            // stores 0 and the count starts over.
            int rateUsCounter = LocalUtils.GetRateUsCounter();
            if (rateUsCounter > -1)
            {
                LocalUtils.SetRateUsCounter(++rateUsCounter);
                if (rateUsCounter > 5)
                {
                    DisplayRateUsDialog();
                }
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // The theme may have been changed in settings while this activity was paused; Recreate
            // rebuilds it with the new theme.
            if (_displayDarkTheme != LocalUtils.DisplayDarkTheme())
            {
                Recreate();
            }

            // While a query filters the rows, the whole resume pipeline and the purchase check
            // below are skipped, so the filtered rows and their positions are kept.
            if (_adapter != null && _adapter.InSearch())
            {
                return;
            }

            if (_checkPermissionInProgress)
            {
                return;
            }

            _checkPermissionInProgress = true;

            // Written on the background thread and read by the continuation, which runs after that
            // task ends.
            var hasFilesAccess = false;

            // Captured here on the UI thread so the continuation can touch views; capturing it
            // inside Task.Run would not give the UI context.
            var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            // The spinner is shown only when nothing is on screen yet; later reloads keep the
            // current rows visible until they are replaced.
            if (_bookmarks == null || _bookmarks.Any() == false)
            {
                DisplayLoadingView();
            }

            // Runs on a pool thread. The disclaimer and permission dialogs post themselves to the
            // UI thread and are awaited here, and CheckGetPermissions may block this thread until
            // the user answers.
            Task.Run(async () =>
            {
                // The stored acceptance is read first, so the dialog appears only until the user
                // accepts it once.
                _disclaimerAccepted = Preferences.Get(PreferencesNames.DisclaimerAccepted, false);
                if (!_disclaimerAccepted)
                {
                    var result = await DisplayDisclaimerDialogAsync();
                    _disclaimerAccepted = result;
                }

                if (_disclaimerAccepted)
                {
                    // Directories and the load happen only after storage access is granted, since
                    // both touch app files.
                    hasFilesAccess = await CheckGetPermissions();
                    if (hasFilesAccess)
                    {
                        CreateDirectories();

                        await GetBookmarksAsync();
                        SortBookmarks();
                    }
                }
            }).ContinueWith(t =>
            {
                // A declined disclaimer closes this activity and the ones below it in the same
                // task; the in-progress flag is left set because the activity is finishing.
                if (!_disclaimerAccepted)
                {
                    FinishAffinity();
                    return;
                }

                if (hasFilesAccess)
                {
                    // A list file that cannot be read shows the error over an empty list.
                    if (t.IsFaulted)
                    {
                        Toast.MakeText(this, Resource.String.message_title_error, ToastLength.Long).Show();
                        _bookmarks = _bookmarks ?? new List<Bookmark>();
                    }

                    // The adapter is created once and its click handlers are attached only then.
                    // Later resumes just swap the data, which avoids attaching the handlers twice.
                    // A query restored after recreation is applied once the adapter exists.
                    if (_adapter == null)
                    {
                        _adapter = new BookmarksAdapter(_bookmarks, _sparseBooleanArray, _inGridView);
                        _adapter.ItemClick += OnItemClick;
                        _adapter.ItemLongClick += OnItemLongClick;
                        _adapter.ItemShareClick += OnItemShareClick;
                        _adapter.ItemShareUrlClick += OnItemShareUrlClick;
                        _adapter.ItemMoreActionsClick += OnItemMoreActionsClick;
                        _adapter.ItemViewOnInstagramClick += OnItemViewOnInstagramClick;
                        _adapter.ProfileImageClick += OnProfileImageClick;
                        _adapter.ItemRemoveBookmarkClick += OnItemRemoveBookmarkClick;
                        _recyclerView.SetAdapter(_adapter);
                        if (!string.IsNullOrEmpty(_searchTerm))
                        {
                            _adapter.OnQueryTextChange(_searchTerm);
                        }
                    }
                    else
                    {
                        _adapter.ResetItems(_bookmarks);
                    }

                    UpdateEmptyViewVisibility();
                    HideLoadingView();

                    // This warning is skipped when running as the deprecated app itself.
                    // While it is open, the share tip below waits so that two dialogs are never
                    // stacked.
                    if (PackageName != AppUtils.DeprecatedZoomApp && !_deprecatedZoomDialogDisplayed
                        && !LocalUtils.GetDontDisplayDeprecatedAppWarningAgain() && AppUtils.IsDeprecatedZoomAppInstalled(this))
                    {
                        DisplayDeprecatedAppWarning();
                    }

                    if (!_deprecatedZoomDialogDisplayed && !_tipDialogDisplayed && !LocalUtils.GetDontDisplayShareToTipAgain())
                    {
                        DisplayShareToTip();
                    }
                }
                else
                {
                    // Without read-storage permission the list cannot be shown, so a dialog the
                    // user cannot dismiss offers only OK, which closes the app.
                    var builder = new AlertDialog.Builder(this);
                    builder.SetIcon(Resource.Drawable.icon_warning);
                    builder.SetTitle(Resource.String.message_title_error);
                    builder.SetMessage(Resource.String.message_app_disable_enable);
                    builder.SetCancelable(false);
                    builder.SetPositiveButton(Android.Resource.String.Ok, (senderDialog, args) =>
                    {
                        FinishAffinity();
                    });
                    builder.Show();
                }

                // Cleared only after the UI work, so a resume arriving during the pipeline is
                // ignored until it completes.
                _checkPermissionInProgress = false;
            }, uiScheduler);

            // Queried on every resume that gets past the early returns; OnIsPurchaseResult then
            // updates the drawer entries and IsPurchased.
            AppUtils.CheckPurchase(this, OnIsPurchaseResult);
        }

        /// <summary>
        /// Tells the user about sharing into the app, using the shared dialog layout with a "don't
        /// show again" checkbox. The flag is set first so later resumes do not open a second copy;
        /// the checkbox choice is saved only when OK is pressed.
        /// </summary>
        private void DisplayShareToTip()
        {
            _tipDialogDisplayed = true;
            var rootView = new FrameLayout(this);
            // Inflating with a root attaches the layout to the new FrameLayout and returns that
            // frame, so the lookups below search inside it.
            var customView = LayoutInflater.Inflate(Resource.Layout.dialog_reprocess_all_items, rootView);

            var builder = new AlertDialog.Builder(this, Resource.Style.AppBasicDialog);
            var dialogText = customView.FindViewById<TextView>(Android.Resource.Id.Text1);
            dialogText.SetText(Resource.String.message_share_to_tip);
            // Dark text on this basic dialog style, whatever the app theme is.
            dialogText.SetTextColor(Color.Black);
            var checkBox = customView.FindViewById<CheckBox>(Resource.Id.reprocess_all_items_dialog_checkBox);
            checkBox.SetTextColor(Color.Black);

            builder.SetView(customView);
            builder.SetIcon(Resource.Drawable.icon_share_accent);
            builder.SetTitle(Resource.String.button_share_label);
            builder.SetCancelable(false);
            builder.SetPositiveButton(Android.Resource.String.Ok, (senderDialog, args) =>
            {
                _tipDialogDisplayed = false;
                if (checkBox.Checked)
                {
                    LocalUtils.SetDontDisplayShareToTipAgain();
                }

                ((Dialog)senderDialog).Dismiss();
            });
            var customDialog = builder.Show();
            // The window background is made transparent so only the inflated layout's own
            // background is drawn around the content.
            customDialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
        }

        /// <summary>
        /// Reuses the same layout with the checkbox hidden. Rate opens the store page and No
        /// declines; both store -1 so the prompt never returns. Later stores 0 so OnCreate counts
        /// up again.
        /// </summary>
        private void DisplayRateUsDialog()
        {
            _rateUsDialogDisplayed = true;
            var rootView = new FrameLayout(this);
            var customView = LayoutInflater.Inflate(Resource.Layout.dialog_reprocess_all_items, rootView);

            // Rounded dialog style chosen by LocalUtils, unlike the basic style used by the tip
            // dialogs.
            var builder = new AlertDialog.Builder(this, LocalUtils.GetRoundDialogTheme());
            var dialogText = customView.FindViewById<TextView>(Android.Resource.Id.Text1);
            dialogText.SetText(Resource.String.message_drabelix_rate_us);
            var checkBox = customView.FindViewById<CheckBox>(Resource.Id.reprocess_all_items_dialog_checkBox);
            checkBox.Visibility = ViewStates.Gone;

            builder.SetView(customView);
            builder.SetIcon(Resource.Drawable.icons8_rate_96);
            builder.SetTitle(Resource.String.button_rate_us_title);
            builder.SetCancelable(false);
            builder.SetPositiveButton(Resource.String.action_rate_us, (senderDialog, args) =>
            {
                _rateUsDialogDisplayed = false;
                LocalUtils.SetRateUsCounter(-1);
                CommonUtils.RateApp(this, ApplicationContext.PackageName);
                ((Dialog)senderDialog).Dismiss();
            });
            builder.SetNegativeButton(Resource.String.alert_negative_no, (senderDialog, args) =>
            {
                _rateUsDialogDisplayed = false;
                LocalUtils.SetRateUsCounter(-1);
                ((Dialog)senderDialog).Dismiss();
            });
            builder.SetNeutralButton(Resource.String.action_later, (senderDialog, args) =>
            {
                _rateUsDialogDisplayed = false;
                LocalUtils.SetRateUsCounter(0);
                ((Dialog)senderDialog).Dismiss();
            });
            var customDialog = builder.Show();
            customDialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
        }

        /// <summary>
        /// Warns that the deprecated app is installed. While its flag is up, OnResume holds back
        /// the share tip, so the two dialogs never overlap. The checkbox stores the opt-out that
        /// OnResume checks before showing it again.
        /// </summary>
        private void DisplayDeprecatedAppWarning()
        {
            _deprecatedZoomDialogDisplayed = true;
            var rootView = new FrameLayout(ApplicationContext);
            var customView = LayoutInflater.Inflate(Resource.Layout.dialog_reprocess_all_items, rootView);

            var builder = new AlertDialog.Builder(this, Resource.Style.AppBasicDialog);
            var dialogText = customView.FindViewById<TextView>(Android.Resource.Id.Text1);
            dialogText.SetText(Resource.String.message_alert_deprecated_app);
            dialogText.SetTextColor(Color.Black);
            var checkBox = customView.FindViewById<CheckBox>(Resource.Id.reprocess_all_items_dialog_checkBox);
            checkBox.SetTextColor(Color.Black);

            builder.SetView(customView);
            builder.SetIcon(Resource.Drawable.icons8_angry_64__2_);
            builder.SetTitle(Resource.String.title_remove_deprecated_app);
            builder.SetCancelable(false);
            builder.SetPositiveButton(Android.Resource.String.Ok, (senderDialog, args) =>
            {
                _deprecatedZoomDialogDisplayed = false;
                if (checkBox.Checked)
                {
                    LocalUtils.SetDontDisplayDeprecatedAppWarningAgain();
                }

                ((Dialog)senderDialog).Dismiss();
            });
            var customDialog = builder.Show();
            customDialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
        }

        /// <summary>
        /// Makes the app folder and its thumbnail folder. It runs on the resume background thread
        /// after storage permission, before the adapter can write thumbnails into the thumbnail
        /// folder.
        /// </summary>
        private void CreateDirectories()
        {
            if (Directory.Exists(AppUtils.AppDir) == false)
            {
                Directory.CreateDirectory(AppUtils.AppDir);
            }

            if (Directory.Exists(AppUtils.ThumbnailDir) == false)
            {
                Directory.CreateDirectory(AppUtils.ThumbnailDir);
            }
        }

        /// <summary>
        /// The query is saved only when non-empty, so a recreation with an empty box restores no
        /// search; the grid flag is always saved.
        /// </summary>
        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            if (string.IsNullOrEmpty(_searchTerm) == false)
            {
                outState.PutString("query", _searchTerm);
            }

            outState.PutBoolean(GridViewParameter, _inGridView);
        }

        /// <summary>
        /// Cancelable upsell dialog showing the given text; its purchase button starts the same
        /// purchase flow as the drawer entry.
        /// </summary>
        private void DisplayPremiumFeatureDialog(string text)
        {
            var builder = new AlertDialog.Builder(this);
            builder.SetIcon(Resource.Drawable.icons8_purchase_16);
            builder.SetTitle(Resource.String.premium_feature_title);
            builder.SetMessage(text);
            builder.SetCancelable(true);
            builder.SetPositiveButton(Resource.String.action_purchase, (senderDialog, args) =>
            {
                ((Dialog)senderDialog).Dismiss();
                GetPremiumVersion();
            });
            builder.SetNegativeButton(Android.Resource.String.Cancel, (senderDialog, args) =>
            {
                ((Dialog)senderDialog).Dismiss();
            });
            builder.Show();
        }

        /// <summary>
        /// Called from a pool thread, so the dialog is posted to the application's UI
        /// synchronization context. The returned task completes with true when OK is pressed, and
        /// OK is the only way out since the dialog cannot be cancelled.
        /// </summary>
        private Task<bool> DisplayAppPermissionDialogAsync()
        {
            var tcs = new TaskCompletionSource<bool>();

            Application.SynchronizationContext.Post(_ =>
            {
                var builder = new AlertDialog.Builder(this);
                builder.SetIcon(Resource.Drawable.folder_page_48dp);
                builder.SetTitle(Resource.String.message_title_info);
                builder.SetMessage(Resource.String.message_allow_app_permission);
                builder.SetCancelable(false);
                builder.SetPositiveButton(Android.Resource.String.Ok, (senderDialog, args) =>
                {
                    tcs.SetResult(true);
                });
                builder.Show();
            }, null);
            return tcs.Task;
        }

        /// <summary>
        /// Before Android 6 (API 23) these permissions are granted at install, so true is returned
        /// at once. Otherwise each missing permission out of three is collected and requested
        /// together. The result depends only on read storage, as decided in
        /// OnRequestPermissionsResult.
        /// </summary>
        private async Task<bool> CheckGetPermissions()
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            {
                return true;
            }

            var requiredPermissions = new List<string>();

            if (PackageManager.CheckPermission(Android.Manifest.Permission.ReadExternalStorage, PackageName) != Permission.Granted)
            {
                requiredPermissions.Add(Android.Manifest.Permission.ReadExternalStorage);
            }

            if (PackageManager.CheckPermission(Android.Manifest.Permission.WriteExternalStorage, PackageName) != Permission.Granted)
            {
                requiredPermissions.Add(Android.Manifest.Permission.WriteExternalStorage);
            }

            if (PackageManager.CheckPermission(Android.Manifest.Permission.ModifyAudioSettings, PackageName) != Permission.Granted)
            {
                requiredPermissions.Add(Android.Manifest.Permission.ModifyAudioSettings);
            }

            if (requiredPermissions.Any())
            {
                // The explanation is shown only when all three are missing, which is the case on a
                // first run; a partial set goes straight to the system prompt.
                if (requiredPermissions.Count == 3)
                {
                    await DisplayAppPermissionDialogAsync();
                }

                // The source is created before the request so the result callback has something to
                // complete. Reading Result blocks this pool thread, while the UI thread stays free
                // to deliver that callback.
                _permissionsTcs = new TaskCompletionSource<bool>();
                RequestPermissions(requiredPermissions.ToArray(), RequestAppPermissions);
                return _permissionsTcs.Task.Result;
            }

            return true;
        }

        /// <summary>
        /// Replaces _bookmarks with a new list made from the provider's result. Callers sort it
        /// afterwards.
        /// </summary>
        private async Task GetBookmarksAsync(bool ignoreCache = false)
        {
            _bookmarks = (await BookmarksProvider.Instance.GetBookmarksAsync()).ToList();
        }

        /// <summary>
        /// Sorts in place, newest first: the comparer compares the second time to the first, so a
        /// bookmark from 10:05 comes before one from 09:30.
        /// </summary>
        private void SortBookmarks()
        {
            _bookmarks.Sort((c1, c2) => c2.BookmarkTime.CompareTo(c1.BookmarkTime));
        }

        /// <summary>
        /// Sorts _bookmarks in place and returns that same instance, which deletion hands straight
        /// to the adapter.
        /// </summary>
        private List<Bookmark> GetSortedBookmarks()
        {
            SortBookmarks();
            return _bookmarks;
        }

        /// <summary>
        /// Same posting pattern as the permission dialog. OK stores acceptance in Preferences so
        /// later resumes skip the dialog; Cancel completes with false, and OnResume then closes the
        /// app.
        /// </summary>
        private Task<bool> DisplayDisclaimerDialogAsync()
        {
            var tcs = new TaskCompletionSource<bool>();

            Application.SynchronizationContext.Post(_ =>
            {
                var builder = new AlertDialog.Builder(this);
                builder.SetIcon(Android.Resource.Drawable.IcDialogAlert);
                builder.SetTitle(Resource.String.disclaimer_title);
                builder.SetMessage(Resource.String.disclaimer_message);
                builder.SetCancelable(false);
                builder.SetPositiveButton(Resource.String.alert_ok, (senderDialog, args) =>
                {
                    Preferences.Set(PreferencesNames.DisclaimerAccepted, true);
                    tcs.SetResult(true);
                });
                builder.SetNegativeButton(Resource.String.alert_cancel, (senderDialog, args) =>
                {
                    tcs.SetResult(false);
                });
                builder.Show();
            }, null);
            return tcs.Task;
        }

        /// <summary>
        /// Position is a FilteredData index, so the bookmark comes from the filtered list too.
        /// While action mode is active, a click only toggles selection.
        /// </summary>
        private void OnItemClick(object sender, int position)
        {
            if (_actionMode != null)
            {
                OnItemLongClick(sender, position);
                return;
            }

            var detailsIntent = new Intent(this, typeof(BookmarksActivity));
            var filteredBookmarks = _adapter.GetFilteredBookmarks();

            var bookmarkAtPosition = filteredBookmarks[position];

            // A grouped bookmark opens its expanded members as the list, with the root sent
            // separately. Otherwise the whole filtered list is sent as JSON with the tapped index,
            // so the details screen can move through the same rows shown here.
            if (LocalUtils.IsMultiple(bookmarkAtPosition))
            {
                detailsIntent.PutExtra(BookmarksActivity.IsMultipleBookmarkListParameter, true);
                var multiple = LocalUtils.GetMultipleBookmarks(bookmarkAtPosition, true);
                detailsIntent.PutExtra(BookmarksActivity.RootBookmark, JsonConvert.SerializeObject(bookmarkAtPosition));
                detailsIntent.PutExtra(BookmarksActivity.BookmarksListParameter, JsonConvert.SerializeObject(multiple));
            }
            else
            {
                detailsIntent.PutExtra(BookmarksActivity.BookmarkIndexParameter, position);
                detailsIntent.PutExtra(BookmarksActivity.IsMultipleBookmarkListParameter, false);
                detailsIntent.PutExtra(BookmarksActivity.BookmarksListParameter, JsonConvert.SerializeObject(filteredBookmarks));
            }

            StartActivity(detailsIntent);
        }

        /// <summary>
        /// The sender is the row's view holder, which ToggleSelection casts to reach its image and
        /// buttons; UpdateActionMode then starts or ends the action bar as needed.
        /// </summary>
        private void OnItemLongClick(object sender, int position)
        {
            _adapter.ToggleSelection(sender, position);
            UpdateActionMode();
        }

        private void OnItemViewOnInstagramClick(object sender, int position)
        {
            LocalUtils.ViewOnInstagram(this, _adapter.GetBookmarkAt(position));
        }

        /// <summary>
        /// Rows without a profile URL do nothing on tap.
        /// </summary>
        private void OnProfileImageClick(object sender, int position)
        {
            var bookmark = _adapter.GetBookmarkAt(position);
            if(string.IsNullOrEmpty(bookmark.ImageMetadata.ProfileUrl))
            {
                return;
            }
            var profileActivityIntent = new Intent(this, typeof(ProfileActivity));
            profileActivityIntent.PutExtra(ProfileActivity.ProfileUrlParameter, bookmark.ImageMetadata.ProfileUrl);
            StartActivity(profileActivityIntent);
        }

        /// <summary>
        /// Passes the row position so the confirmation removes just that bookmark rather than the
        /// current selection.
        /// </summary>
        private void OnItemRemoveBookmarkClick(object sender, int position)
        {
            RemoveSelectedItems(position);
        }

        /// <summary>
        /// Shares the single bookmark at the tapped filtered position through LocalUtils.
        /// </summary>
        private void OnItemShareClick(object sender, int position)
        {
            LocalUtils.ShareMedia(this, _adapter.GetBookmarkAt(position));

        }

        private void OnItemShareUrlClick(object sender, int position)
        {
        }

        private void OnItemMoreActionsClick(object sender, int position)
        {
            // The sender must be the clicked View, since the popup is anchored to it.
            var popupMenu = new PopupMenu(this, (View)sender);
            popupMenu.MenuInflater.Inflate(Resource.Menu.context_menu, popupMenu.Menu);

            popupMenu.MenuItemClick += (s, e) =>
            {
                switch (e.Item.ItemId)
                {
                    case Resource.Id.action_share:
                        break;
                }
            };

            popupMenu.Show();
        }

        /// <summary>
        /// The first selection opens the action bar, and when the count drops to zero it is
        /// finished, which clears selections through OnDestroyActionMode. StartSupportActionMode
        /// calls OnCreateActionMode, which sets the count item before it is retitled below.
        /// </summary>
        private void UpdateActionMode()
        {
            var hasCheckedItems = _adapter.GetSelectedItemCount() > 0;

            if (hasCheckedItems && _actionMode == null)
            {
                _actionMode = StartSupportActionMode(this);
            }
            else if (!hasCheckedItems)
            {
                FinishActionMode();
            }

            var itemsCount = _adapter.GetSelectedItemCount();
            _actionItemsCountMenuItem.SetTitleCondensed(itemsCount.ToString());
        }

        /// <summary>
        /// Finishing triggers OnDestroyActionMode, which nulls _actionMode and clears the shared
        /// selection.
        /// </summary>
        private void FinishActionMode()
        {
            _actionMode?.Finish();
        }

        /// <summary>
        /// Stores one of two fixed values under the purchase preference key and updates the drawer:
        /// Buy is hidden once purchased, and Consume appears only when purchased and the debug
        /// marker file exists.
        /// </summary>
        private void OnIsPurchaseResult(bool isPurchased)
        {
            LogUtil.Log(string.Format("{0} {1}: {2}", nameof(MainActivity), nameof(OnIsPurchaseResult), isPurchased));
            Preferences.Set("drabelixip", isPurchased ? 127003 : -127002);
            _buyAppMenuItem.SetVisible(!isPurchased);
            _consumeAppMenuItem.SetVisible(isPurchased && IsInDebug);

            IsPurchased = isPurchased;
        }

        /// <summary>
        /// The reverse of OnIsPurchaseResult, with a toast showing the outcome. It then calls
        /// OnResume directly to rerun the load pipeline and the purchase check.
        /// </summary>
        private void OnConsumePurchaseResult(bool isConsumed)
        {
            LogUtil.Log(string.Format("{0} {1}: {2}", nameof(MainActivity), nameof(OnConsumePurchaseResult), isConsumed));
            Preferences.Set("drabelixip", isConsumed ? -127002 : 127003);
            Toast.MakeText(this, string.Format("Consumed {0}", isConsumed), ToastLength.Short).Show();

            _buyAppMenuItem.SetVisible(isConsumed);
            _consumeAppMenuItem.SetVisible(!isConsumed && IsInDebug);

            IsPurchased = !isConsumed;

            OnResume();
        }

        /// <summary>
        /// Back closes an open drawer first; only with the drawer closed does it go to the default
        /// handling.
        /// </summary>
        public override void OnBackPressed()
        {
            var drawer = FindViewById<Android.Support.V4.Widget.DrawerLayout>(Resource.Id.drawer_layout);
            if (drawer.IsDrawerOpen(GravityCompat.Start))
            {
                drawer.CloseDrawer(GravityCompat.Start);
            }
            else
            {
                base.OnBackPressed();
            }
        }

        /// <summary>
        /// Builds the toolbar menu, shows whichever of grid or list switches away from the current
        /// mode, and wires the search box to the adapter. A query restored after recreation is
        /// expanded and put back into the box.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.default_menu, menu);

            _gridViewMenuItem = menu.FindItem(Resource.Id.action_grid_view);
            _listViewMenuItem = menu.FindItem(Resource.Id.action_list_view);
            UpdateDisplayMenu();

            var searchManager = (SearchManager)GetSystemService(SearchService);

            _searchMenuItem = menu.FindItem(Resource.Id.search);
            _searchView = (SearchView)_searchMenuItem.ActionView;
            // Ties the search view to this activity's searchable configuration from the system
            // SearchManager.
            _searchView.SetSearchableInfo(searchManager.GetSearchableInfo(ComponentName));
            _searchView.QueryTextChange += delegate (object sender, SearchView.QueryTextChangeEventArgs newText)
           {
               // The menu can be built before the first load finishes. A query set at that point
               // is applied when the adapter is created.
               if (_adapter == null)
               {
                   return;
               }

               FinishActionMode();
               _searchTerm = newText.NewText;
               _adapter.OnQueryTextChange(_searchTerm);
               UpdateEmptyViewVisibility();
           };

            // Marking submit as handled keeps the search view from sending a search intent;
            // filtering happens only on text change.
            _searchView.QueryTextSubmit += delegate (object sender, SearchView.QueryTextSubmitEventArgs handled)
           {
               handled.Handled = true;
           };

            // SetQuery with submit false fills the box without submitting. The change event it
            // fires stores the term and filters the rows once the adapter exists.
            if (_stateSearchTerm != null)
            {
                if (SdkUtils.HasIceCreamSandwich())
                {
                    _searchMenuItem.ExpandActionView();
                }
                _searchView.SetQuery(_stateSearchTerm, false);
            }

            return true;
        }

        /// <summary>
        /// Forwards results to the purchase helper so an in-app purchase flow started from this
        /// activity receives its outcome.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            IAPAndroidAppHelper.OnActivityResult(requestCode, resultCode, data);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // List mode rebuilds the rows from the full _bookmarks through ResetItems, so the
                // rows show every bookmark again while any text stays in the search box.
                case Resource.Id.action_list_view:
                    _inGridView = false;
                    _layoutManager = new LinearLayoutManager(this);
                    _adapter.OnLayoutManagerChanged(false);
                    _adapter.ResetItems(_bookmarks);
                    _recyclerView.SetLayoutManager(_layoutManager);

                    UpdateDisplayMenu();

                    return true;
                case Resource.Id.action_grid_view:
                    _inGridView = true;
                    _layoutManager = new GridLayoutManager(this, SpanCount);
                    // Grid mode keeps the current items and the search over all bookmarks.
                    _adapter.OnLayoutManagerChanged(true);
                    _recyclerView.SetLayoutManager(_layoutManager);

                    UpdateDisplayMenu();

                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Only the item that switches to the other mode is visible: grid mode shows the list item
        /// and list mode shows the grid item.
        /// </summary>
        private void UpdateDisplayMenu()
        {
            _gridViewMenuItem.SetVisible(!_inGridView);
            _listViewMenuItem.SetVisible(_inGridView);
        }

        /// <summary>
        /// Handles the contextual bar. Delete passes no position, so every selected row is removed;
        /// Share sends the selected files. Select-all alternates between selecting every content
        /// row and clearing, and clearing finishes the bar because UpdateActionMode then counts
        /// zero.
        /// </summary>
        public bool OnActionItemClicked(ActionMode mode, IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.action_delete:
                    RemoveSelectedItems();
                    return true;
                case Resource.Id.action_share:
                    ShareFiles();
                    return true;
                case Resource.Id.action_select_all:
                    _isSelectAll = !_isSelectAll;

                    if (_isSelectAll)
                    {
                        _adapter.SelectAllItems();
                    }
                    else
                    {
                        _adapter.ClearSelections();
                    }

                    UpdateActionMode();

                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Keeps the menu and its count item so UpdateActionMode can retitle the count after each
        /// change.
        /// </summary>
        public bool OnCreateActionMode(ActionMode mode, IMenu menu)
        {
            mode.MenuInflater.Inflate(Resource.Menu.action_menu, menu);
            _actionModeMenu = menu;
            _actionItemsCountMenuItem = menu.FindItem(Resource.Id.action_items_count);
            return true;
        }
        /// <summary>
        /// Runs when the bar closes, either by the user or through Finish, and resets select-all,
        /// the mode reference and every selection.
        /// </summary>
        public void OnDestroyActionMode(ActionMode mode)
        {
            _isSelectAll = false;
            _actionMode = null;
            _adapter.ClearSelections();
        }

        /// <summary>
        /// Returning false tells the framework the menu was not changed.
        /// </summary>
        public bool OnPrepareActionMode(ActionMode mode, IMenu menu)
        {
            return false;
        }

        private void FabOnClick(object sender, EventArgs eventArgs)
        {
        }

        /// <summary>
        /// Routes drawer taps. Sharing runs off the UI thread through the Essentials share sheet.
        /// Media download requires IsPurchased, otherwise the upsell dialog appears. The viewer
        /// entry opens the store page for that package. The drawer closes after every tap, and
        /// returning false leaves the tapped entry unchecked.
        /// </summary>
        public bool OnNavigationItemSelected(IMenuItem item)
        {
            var id = item.ItemId;

            if (id == Resource.Id.nav_share)
            {
                Task.Run(async () =>
                {
                    await ShareWithFriends();
                });
            }
            else if (id == Resource.Id.nav_about)
            {
                DisplayAbout();
            }
            else if (id == Resource.Id.nav_settings)
            {
                var detailsIntent = new Intent(this, typeof(SettingsActivity));
                StartActivity(detailsIntent);
            }
            else if (id == Resource.Id.nav_premium_version)
            {
                GetPremiumVersion();
            }
            else if (id == Resource.Id.nav_premium_version_consume)
            {
                ConsumePremiumVersion();
            }
            else if (id == Resource.Id.nav_rate_us)
            {
                CommonUtils.RateApp(this, ApplicationContext.PackageName);

            }
            else if (id == Resource.Id.nav_download_media)
            {
                if (!IsPurchased)
                {
                    DisplayPremiumFeatureDialog(GetString(Resource.String.message_premium_feature));
                }
                else
                {
                    OpenPasteProfileUrlDialog();
                }
            }
            else if (id == Resource.Id.nav_try_drabelix_viewer)
            {
                CommonUtils.RateApp(this, DrabelixViewerPackageName);
            }

            var drawer = FindViewById<Android.Support.V4.Widget.DrawerLayout>(Resource.Id.drawer_layout);
            drawer.CloseDrawer(GravityCompat.Start);
            return false;
        }

        /// <summary>
        /// Starts the purchase flow; OnIsPurchaseResult updates the menu when it completes.
        /// </summary>
        private void GetPremiumVersion()
        {
            AppUtils.Purchase(OnIsPurchaseResult);
        }

        /// <summary>
        /// Consumes the purchase; OnConsumePurchaseResult then restores the unpurchased state and
        /// reloads.
        /// </summary>
        private void ConsumePremiumVersion()
        {
            AppUtils.ConsumePurchase(OnConsumePurchaseResult);
        }

        /// <summary>
        /// Asks for a profile URL. An empty entry is ignored, text that LocalUtils does not accept
        /// as a target URL shows a toast, and a valid one opens ZoomActivity with it.
        /// </summary>
        private void OpenPasteProfileUrlDialog()
        {
            var pasteUrlView = LayoutInflater.Inflate(Resource.Layout.dialog_paste_profile_url, null);
            var builder = new Android.Support.V7.App.AlertDialog.Builder(this);
            builder.SetView(pasteUrlView);
            var editText = pasteUrlView.FindViewById<EditText>(Android.Resource.Id.Edit);
            builder.SetCancelable(true).
                SetPositiveButton(Android.Resource.String.Ok, async (b, e) =>
                {
                    if (string.IsNullOrEmpty(editText.Text))
                    {
                        return;
                    }

                    if (!LocalUtils.IsInstagramTargetUrl(editText.Text))
                    {
                        Toast.MakeText(this, Resource.String.message_invalid_instagram_url, ToastLength.Short).Show();
                    }
                    else
                    {
                        ZoomActivity.Launch(this, editText.Text);
                    }
                }).
                SetNegativeButton(Android.Resource.String.Cancel, (b, e) =>
                {
                    builder.Dispose();
                });
            var alert = builder.Create();
            alert.Show();
        }

        private void DisplayAbout()
        {
            var aboutActivityIntent = new Intent(this, typeof(AboutActivity));
            StartActivity(aboutActivityIntent);
        }

        /// <summary>
        /// Opens the system share sheet with the share text, falling back to empty when the string
        /// is null, a title, and a store link built from this package name.
        /// </summary>
        public async Task ShareWithFriends()
        {
            await Share.RequestAsync(new ShareTextRequest
            {
                Text = GetString(Resource.String.body_share_drabelix_with_friends) ?? "",
                Title = GetString(Resource.String.title_share_drabelix_with_friends),
                Uri = "https://play.google.com/store/apps/details?id=" + ApplicationContext.PackageName
            });
        }

        /// <summary>
        /// Forwards to Xamarin.Essentials first, since it tracks its own permission requests, and
        /// then completes the pending source CheckGetPermissions waits on.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            var readExternalPermissionId = Array.IndexOf(permissions, Android.Manifest.Permission.ReadExternalStorage);
            // Only read storage decides the outcome. If it was not part of this request (index -1)
            // the result is true; for example, a request for just ModifyAudioSettings yields true
            // whatever the user answers.
            var hasPermissions = readExternalPermissionId == -1 || grantResults[readExternalPermissionId] == Permission.Granted;
            _permissionsTcs.SetResult(hasPermissions);
        }

        /// <summary>
        /// Swipe-to-refresh reload, structured like the resume pipeline but without the disclaimer
        /// or permission steps. Its continuation always stops the spinner and removes the
        /// input-blocking overlay, whether the load succeeded or not.
        /// </summary>
        private void RefreshBookmarks()
        {
            var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            if (_bookmarks == null || _bookmarks.Any() == false)
            {
                DisplayLoadingView();
            }

            Task.Run(async () =>
            {
                await GetBookmarksAsync(ignoreCache: true);

                SortBookmarks();
            }).ContinueWith(t =>
            {
                // Before the first load has made the adapter, or with storage refused, there is
                // no list to update.
                if (_adapter != null)
                {
                    _adapter.ResetItems(_bookmarks);
                    UpdateEmptyViewVisibility();
                    HideLoadingView();
                }
                _swipeToRefresh.Refreshing = false;
                DisableUserSelection(false);
            }, uiScheduler);
        }

        /// <summary>
        /// True shows the covering overlay so touches on the list are swallowed; false removes it.
        /// </summary>
        private void DisableUserSelection(bool value)
        {
            _viewDisableLayout.Visibility = value ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// The empty message is hidden while loading so it does not show under the spinner.
        /// </summary>
        private void DisplayLoadingView()
        {
            _emptyView.Visibility = ViewStates.Gone;
            _loadingView.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Hides the spinner and then decides whether the empty message is needed.
        /// </summary>
        private void HideLoadingView()
        {
            _loadingView.Visibility = ViewStates.Gone;
            UpdateEmptyViewVisibility();
        }

        /// <summary>
        /// The empty message is shown only when no rows are displayed. It reads the adapter, so it
        /// may only run once the adapter exists, and each caller here does so.
        /// </summary>
        private void UpdateEmptyViewVisibility()
        {
            _emptyView.Visibility = _adapter.FilteredData.Any() ? ViewStates.Gone : ViewStates.Visible;
        }

        /// <summary>
        /// Sends every selected bookmark's file in one multi-item share intent.
        /// </summary>
        private void ShareFiles()
        {
            Intent shareIntent = new Intent();
            shareIntent.SetAction(Intent.ActionSendMultiple);
            // Subject line attached to the share for apps that use one.
            shareIntent.PutExtra(Intent.ExtraSubject, GetString(Resource.String.message_share_safe));

            var filesToShare = new List<IParcelable>();
            foreach (var bookmark in _adapter.GetSelectedBookmarks())
            {
                // Videos are shared from their video file and everything else from the media file.
                // Each path is turned into a content URI through this app's FileProvider
                // authority, package name plus ".provider". Photos and videos together are typed
                // as any media.
                var file = bookmark.ImageMetadata.IsVideo ? new Java.IO.File(bookmark.MediaVideoUrl) : new Java.IO.File(bookmark.MediaUrl);
                var uri = Android.Support.V4.Content.FileProvider.GetUriForFile(ApplicationContext, ApplicationContext.PackageName + ".provider", file);
                filesToShare.Add(uri);
                var type = bookmark.ImageMetadata.IsVideo ? "video/*" : "image/*";
                shareIntent.SetDataAndType(uri, shareIntent.Type == null || shareIntent.Type == type ? type : "*/*");
            }

            // The receiving app is given read access to the content URIs, since it could not open
            // them otherwise.
            shareIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
            shareIntent.PutParcelableArrayListExtra(Intent.ExtraStream, filesToShare);

            StartActivity(shareIntent);
        }

        /// <summary>
        /// Confirms and deletes bookmarks. Position -1 means every selected row, with plural
        /// wording; any other value is one row from its delete button, with singular wording. The
        /// deletion runs in the background behind a progress dialog that cannot be cancelled.
        /// </summary>
        private void RemoveSelectedItems(int position = -1)
        {
            var rootView = new FrameLayout(this);
            var customView = LayoutInflater.Inflate(Resource.Layout.dialog_reprocess_all_items, rootView);

            var dialogText = customView.FindViewById<TextView>(Android.Resource.Id.Text1);
            dialogText.SetText(position == -1 ? Resource.String.message_delete_content_items : Resource.String.message_delete_content_item);
            var checkBox = customView.FindViewById<CheckBox>(Resource.Id.reprocess_all_items_dialog_checkBox);
            checkBox.Visibility = ViewStates.Gone;

            var builder = new AlertDialog.Builder(this);
            builder.SetView(customView);
            builder.SetPositiveButton(Resource.String.alert_yes, (senderDialog, args) =>
            {
                // The auto-rotate setting is read before the orientation is locked, so afterwards
                // the sensor orientation is restored only if auto-rotate had been on.
                var sysAutoRotate = DeviceUtils.IsScreenRotationOn(this);
                DeviceUtils.LockOrientation();
                var progressDialogBuilder = new AlertDialog.Builder(this);
                progressDialogBuilder.SetCancelable(false);
                progressDialogBuilder.SetView(Resource.Layout.progress_dialog_view);
                var progressDialog = progressDialogBuilder.Create();
                progressDialog.Show();

                var filteredData = new List<BookmarksAdapter.ListItem>();
                var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                Task.Run(async () =>
                {
                    var bookmarksToRemove = new List<Bookmark>();
                    // Collected before the selection is cleared below, since GetSelectedListItems
                    // reads the shared selection array.
                    var listItemsToDelete = _adapter.GetSelectedListItems(position);
                    foreach (var contentItem in listItemsToDelete)
                    {
                        bookmarksToRemove.Add(contentItem.Bookmark);
                    }

                    // While searching, the displayed rows are copied so the filter can be kept by
                    // removing the deleted rows instead of searching again. Remove matches by
                    // reference, which works because the copy and the deleted items are the same
                    // ContentItem objects taken from FilteredData.
                    if (_adapter.InSearch())
                    {
                        filteredData.AddRange(_adapter.FilteredData);
                    }
                    _sparseBooleanArray.Clear();
                    // Blocks this pool thread until the provider has deleted, and keeps the
                    // bookmarks it returns as the new full list.
                    _bookmarks = BookmarksProvider.Instance.DeleteBookmarksAsync(bookmarksToRemove, true).Result.ToList();

                    foreach (var item in listItemsToDelete)
                    {
                        filteredData.Remove(item);
                    }
                }).ContinueWith(t =>
                {
                    if (sysAutoRotate)
                    {
                        RequestedOrientation = ScreenOrientation.Sensor;
                    }


                    progressDialog.Dismiss();
                    // A search keeps its trimmed rows and takes the new list as its source;
                    // otherwise every row is rebuilt from the newly sorted list.
                    if (_adapter.InSearch())
                    {
                        _adapter.Bookmarks = _bookmarks;
                        _adapter.UpdateFilteredItems(filteredData);

                    }
                    else
                    {
                        _adapter.ResetItems(GetSortedBookmarks());
                    }

                    // Only multi-selection needs the action bar updated; the count is now zero, so
                    // the bar finishes.
                    if (position == -1)
                    {
                        UpdateActionMode();
                    }

                    UpdateEmptyViewVisibility();
                }, uiScheduler);
            });
            builder.SetNegativeButton(Android.Resource.String.Cancel, (senderDialog, args) =>
            {
                ((Dialog)senderDialog).Dismiss();
            });
            builder.Create().Show();
        }

        /// <summary>
        /// Holds one content row's views, found once per holder. Clicks pass LayoutPosition read at
        /// click time, so the position is current after rows shift. The image area passes the
        /// holder itself, which ToggleSelection relies on; the buttons and profile area pass the
        /// container view.
        /// </summary>
        public class BookmarkInfoViewHolder : RecyclerView.ViewHolder
        {
            public RoundedImageView ProfileImage { get; private set; }
            public ImageView Image { get; private set; }
            public ImageView VideoMarkerView { get; private set; }
            public ImageView MultipleMarkerView { get; private set; }
            public TextView UserName { get; private set; }
            /// <summary>
            /// Set on every bind. The async image loads compare it to their own bookmark so that a
            /// holder rebound to another row is left alone.
            /// </summary>
            public Bookmark Bookmark { get; set; }

            public View Container { get; private set; }
            public View Divider { get; private set; }
            public ImageButton RemoveBookmarkButton { get; private set; }
            public ImageButton ViewPhotoPageButton { get; private set; }
            public ImageButton ShareButton { get; private set; }

            public LinearLayout ButtonsLayout { get; private set; }
            public LinearLayout ProfileLayout { get; private set; }
            public LinearLayout ImageLayout { get; private set; }

            public BookmarkInfoViewHolder(
                View itemView, EventHandler<int> clickListener,
                EventHandler<int> longClickListener,
                EventHandler<int> moreActionsListener,
                EventHandler<int> viewOnInstagramListener,
                EventHandler<int> removeBookmarkListener,
                EventHandler<int> shareListener,
                EventHandler<int> shareUrlListener,
                EventHandler<int> profileImageClickListener
                ) : base(itemView)
            {
                ProfileImage = itemView.FindViewById<RoundedImageView>(Resource.Id.list_element_profile_image);
                ProfileLayout = itemView.FindViewById<LinearLayout>(Resource.Id.list_element_profile_layout);
                ProfileLayout.Click += (sender, e) => profileImageClickListener(Container, LayoutPosition);
                ImageLayout = itemView.FindViewById<LinearLayout>(Resource.Id.list_element_image_layout);
                Image = itemView.FindViewById<ImageView>(Resource.Id.list_element_image);
                VideoMarkerView = itemView.FindViewById<ImageView>(Resource.Id.list_element_video_marker);
                MultipleMarkerView = itemView.FindViewById<ImageView>(Resource.Id.list_element_multiple_marker);
                UserName = itemView.FindViewById<TextView>(Resource.Id.list_element_username);
                Container = itemView.FindViewById<RelativeLayout>(Resource.Id.list_element_container);
                Divider = itemView.FindViewById<View>(Resource.Id.divider);
                ButtonsLayout = itemView.FindViewById<LinearLayout>(Resource.Id.list_element_buttons_layout);
                RemoveBookmarkButton = itemView.FindViewById<ImageButton>(Resource.Id.list_element_delete_button);
                RemoveBookmarkButton.Click += (sender, e) => removeBookmarkListener(Container, LayoutPosition);
                ViewPhotoPageButton = itemView.FindViewById<ImageButton>(Resource.Id.list_element_instagram_button);
                ViewPhotoPageButton.Click += (sender, e) => viewOnInstagramListener(Container, LayoutPosition);
                ShareButton = itemView.FindViewById<ImageButton>(Resource.Id.list_element_share_button);
                ShareButton.Click += (sender, e) => shareListener(Container, LayoutPosition);

                ImageLayout.Click += (sender, e) => clickListener(this, LayoutPosition);
                ImageLayout.LongClick += (sender, e) => longClickListener(this, LayoutPosition);
            }
        }

        /// <summary>
        /// Holds a header row's single text view, found through the platform text1 id.
        /// </summary>
        public class HeaderViewHolder : RecyclerView.ViewHolder
        {
            public TextView Text { get; private set; }

            public HeaderViewHolder(View itemView) : base(itemView)
            {
                Text = itemView.FindViewById<TextView>(Android.Resource.Id.Text1);
            }
        }

        /// <summary>
        /// Backs the RecyclerView. ListItems holds every row and FilteredData the rows on screen,
        /// and every position in this class indexes FilteredData. Bookmarks is the list searches
        /// run over, and _lastSearchTerm drives the name highlighting.
        /// </summary>
        public class BookmarksAdapter : RecyclerView.Adapter, SearchView.IOnQueryTextListener
        {
            public event EventHandler<int> ItemClick;
            public event EventHandler<int> ItemLongClick;
            public event EventHandler<int> ItemMoreActionsClick;
            public event EventHandler<int> ItemShareClick;
            public event EventHandler<int> ItemShareUrlClick;
            public event EventHandler<int> ItemRemoveBookmarkClick;
            public event EventHandler<int> ItemViewOnInstagramClick;
            public event EventHandler<int> ProfileImageClick;

            public Dictionary<string, List<Bookmark>> GroupDataDictionary;
            public List<Bookmark> Bookmarks { get; set; }
            public List<ListItem> ListItems = new List<ListItem>();
            private bool _inGridView;
            public List<ListItem> FilteredData = new List<ListItem>();
            private string _lastSearchTerm;

            private readonly SparseBooleanArray _sparseBooleanArray;

            public BookmarksAdapter(List<Bookmark> bookmarks, SparseBooleanArray sparseBooleanArray, bool inGridView)
            {
                _sparseBooleanArray = sparseBooleanArray;
                _inGridView = inGridView;
                Bookmarks = bookmarks;
                UpdateItems(bookmarks, _inGridView);
            }

            /// <summary>
            /// Rebuilds all rows from the given list and sets the mode, clearing any filter; unlike
            /// ResetItems it does not replace Bookmarks.
            /// </summary>
            public void UpdateItems(List<Bookmark> bookmarks, bool inGridView)
            {
                _inGridView = inGridView;
                BuildDataSets(bookmarks);
                NotifyDataSetChanged();
            }

            /// <summary>
            /// Replaces the search source and rebuilds every row, so any filter is dropped and
            /// InSearch becomes false.
            /// </summary>
            public void ResetItems(List<Bookmark> bookmarks)
            {
                Bookmarks = bookmarks;
                BuildDataSets(bookmarks);
                NotifyDataSetChanged();
            }

            /// <summary>
            /// Replaces only the displayed rows. ListItems stays as it is, so InSearch stays true
            /// while the counts differ.
            /// </summary>
            public void UpdateFilteredItems(List<ListItem> listItems)
            {
                FilteredData.Clear();
                FilteredData.AddRange(listItems);
                NotifyDataSetChanged();
            }

            /// <summary>
            /// Makes one ContentItem per bookmark, with no header rows, then shows them all by
            /// copying the same objects into FilteredData.
            /// </summary>
            private void BuildDataSets(IEnumerable<Bookmark> bookmarks)
            {
                ListItems.Clear();
                foreach(var b in bookmarks)
                {
                    var contentItem = new ContentItem() { Bookmark = b };
                    ListItems.Add(contentItem);
                }
                FilteredData.Clear();
                FilteredData.AddRange(ListItems);
            }

            /// <summary>
            /// Sorts Bookmarks in place, newest first. Since the activity hands in its own
            /// _bookmarks, this reorders that list too.
            /// </summary>
            private void SortBookmarks()
            {
                Bookmarks.Sort((c1, c2) =>
                    c2.BookmarkTime.CompareTo(c1.BookmarkTime));
            }

            /// <summary>
            /// Case-insensitive membership test that returns false for a null or empty list.
            /// </summary>
            private bool Contains(string value, List<string> values)
            {
                if (values == null || values.Any() == false)
                {
                    return false;
                }

                return values.Exists(v => v.Equals(value, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Returns the displayed bookmarks in display order, skipping headers. No header rows
            /// are built here, so index i in the result matches row position i.
            /// </summary>
            public List<Bookmark> GetFilteredBookmarks()
            {
                var bookmarks = new List<Bookmark>();
                foreach (var listItem in FilteredData)
                {
                    if (listItem.GetListItemType() == ListItem.TypeContent)
                    {
                        bookmarks.Add((listItem as ContentItem).Bookmark);
                    }
                }
                return bookmarks;
            }

            /// <summary>
            /// Maps the selected positions, in ascending key order as SparseBooleanArray stores
            /// them, to their bookmarks, skipping any header rows.
            /// </summary>
            public List<Bookmark> GetSelectedBookmarks()
            {
                var indexes = GetSelectedIndexes();
                var bookmarks = new List<Bookmark>();
                foreach (var index in indexes)
                {
                    var item = ElementAt(index);
                    var bookmark = item.GetListItemType() == ListItem.TypeHeader ? null : (item as ContentItem).Bookmark;
                    if (bookmark != null)
                    {
                        bookmarks.Add(bookmark);
                    }
                }

                return bookmarks;
            }

            /// <summary>
            /// -1 takes every selected row; any other value takes just that row. The returned
            /// objects are the ones held in FilteredData.
            /// </summary>
            public List<ContentItem> GetSelectedListItems(int position = -1)
            {
                var indexes = position == -1 ? GetSelectedIndexes() : new List<int>() { position };
                var listItems = new List<ContentItem>();
                foreach (var index in indexes)
                {
                    var item = ElementAt(index);
                    var contentItem = item.GetListItemType() == ListItem.TypeHeader ? null : item;
                    if (contentItem != null)
                    {
                        listItems.Add(contentItem as ContentItem);
                    }
                }

                return listItems;
            }

            /// <summary>
            /// Treats the view as filtered whenever fewer rows are shown than exist: with 10
            /// bookmarks, a query matching 3 counts as a search, but one matching all 10 does not.
            /// </summary>
            public bool InSearch()
            {
                return FilteredData.Count != ListItems.Count;
            }

            /// <summary>
            /// The sender must be a BookmarkInfoViewHolder. The tint and button states change at
            /// once, and the full rebind that follows redraws every row from the array.
            /// </summary>
            public void ToggleSelection(object sender, int index)
            {
                var vh = (BookmarkInfoViewHolder)sender;
                if (_sparseBooleanArray.Get(index, false))
                {
                    _sparseBooleanArray.Delete(index);
                    UpdateImageColorFilter(vh.Image, false);
                    UpdateButtonsAvailabilities(vh, false);
                }
                else
                {
                    _sparseBooleanArray.Put(index, true);
                    UpdateImageColorFilter(vh.Image, true);
                    UpdateButtonsAvailabilities(vh, true);
                }
                NotifyDataSetChanged();
            }

            /// <summary>
            /// Selected rows disable their own delete, open and share buttons, so only the action
            /// bar acts on them.
            /// </summary>
            private static void UpdateButtonsAvailabilities(BookmarkInfoViewHolder viewHolder, bool isSelected)
            {
                viewHolder.RemoveBookmarkButton.Enabled = !isSelected;
                viewHolder.ViewPhotoPageButton.Enabled = !isSelected;
                viewHolder.ShareButton.Enabled = !isSelected;
            }

            /// <summary>
            /// Tints the current drawable with the accent colour over its pixels when selected, and
            /// removes the tint when not.
            /// </summary>
            private static void UpdateImageColorFilter(ImageView imageView, bool isSelected)
            {
                if (isSelected)
                {
                    imageView.Drawable.SetColorFilter(new Color(Android.Support.V4.Content.ContextCompat.GetColor(Application.Context, Resource.Color.materialColorAccent)), PorterDuff.Mode.SrcAtop);
                }
                else
                {
                    imageView.Drawable.ClearColorFilter();
                }
            }

            /// <summary>
            /// Clears every selection and redraws every row without them.
            /// </summary>
            public void ClearSelections()
            {
                _sparseBooleanArray.Clear();
                NotifyItemRangeChanged(0, ItemCount);
            }
            public int GetSelectedItemCount()
            {
                return _sparseBooleanArray.Size();
            }
            public bool IsItemSelected(int index)
            {
                return _sparseBooleanArray.Get(index);
            }
            /// <summary>
            /// Keys come out in ascending position order, as the sparse array stores them.
            /// </summary>
            public List<int> GetSelectedIndexes()
            {
                var items = new List<int>();
                for (int i = 0; i < _sparseBooleanArray.Size(); i++)
                {
                    items.Add(_sparseBooleanArray.KeyAt(i));
                }
                return items;
            }

            /// <summary>
            /// Marks only content rows of the current FilteredData, so during a search just the
            /// matching rows are selected.
            /// </summary>
            public void SelectAllItems()
            {
                for (int i = 0; i < FilteredData.Count; i++)
                {
                    if (FilteredData[i].GetListItemType() == ListItem.TypeContent)
                    {
                        _sparseBooleanArray.Put(i, true);
                    }
                }
                NotifyDataSetChanged();
            }

            public ListItem ElementAt(int index)
            {
                return FilteredData.ElementAt(index);
            }

            /// <summary>
            /// Returns null for a header row.
            /// </summary>
            public Bookmark GetBookmarkAt(int index)
            {
                var item = FilteredData.ElementAt(index);
                return item.GetListItemType() == ListItem.TypeHeader ? null : (item as ContentItem).Bookmark;
            }

            /// <summary>
            /// Row type doubles as the view type, so OnCreateViewHolder gets TypeHeader or
            /// TypeContent.
            /// </summary>
            public override int GetItemViewType(int position)
            {
                return FilteredData.ElementAt(position).GetListItemType();
            }

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                View view;
                RecyclerView.ViewHolder viewHolder = null;

                switch (viewType)
                {
                    case ListItem.TypeHeader:
                        view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.list_header_1, parent, false);
                        viewHolder = new HeaderViewHolder(view);
                        break;
                    case ListItem.TypeContent:
                        view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.list_element_1, parent, false);
                        // The private relays are passed rather than the events, so subscribers
                        // attached or removed later are still the ones invoked at click time.
                        viewHolder = new BookmarkInfoViewHolder(view, OnClick, OnLongClick, OnMoreActionsClick, OnViewOnInstagramClick, OnRemoveBookmarkClick, OnShareClick, OnShareUrlClick, OnProfileImageClick);
                        break;
                }

                return viewHolder;
            }

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                var listItem = FilteredData[position];
                switch (listItem.GetListItemType())
                {
                    case ListItem.TypeHeader:
                        var headerViewHolder = (HeaderViewHolder)holder;
                        headerViewHolder.Text.Text = (listItem as HeaderItem).Header;
                        break;
                    case ListItem.TypeContent:
                        var viewHolder = (BookmarkInfoViewHolder)holder;
                        var bookmark = (listItem as ContentItem).Bookmark;
                        viewHolder.Bookmark = bookmark;

                        // Setting plain text first also clears any highlight left by a previous
                        // row on this recycled holder.
                        viewHolder.UserName.Text = bookmark.ImageMetadata.UserName;
                        // Bolds the first match of the current term. For "travel_pics" and term
                        // "PIC", the index is 7 and the span covers 7 to 10, the letters "pic".
                        var searchTermIndex = IndexOfSearchQuery(bookmark.ImageMetadata.UserName);
                        if (searchTermIndex != -1)
                        {
                            var searchTermFormat = new TextAppearanceSpan(Application.Context, LocalUtils.DisplayDarkTheme() ? Resource.Style.TextAppearanceMediumBoldGrayColor : Resource.Style.TextAppearanceMediumBoldBlackColor);
                            var word = new SpannableString(bookmark.ImageMetadata.UserName);
                            word.SetSpan(searchTermFormat, searchTermIndex, searchTermIndex + _lastSearchTerm.Length, 0);
                            viewHolder.UserName.TextFormatted = word;
                        }

                        // Grid cells hide the profile, divider and buttons, use smaller marker
                        // padding and 2-pixel margins, and show the thumbnail rather than the full
                        // image.
                        if (_inGridView)
                        {
                            viewHolder.ProfileLayout.Visibility = ViewStates.Gone;
                            viewHolder.Divider.Visibility = ViewStates.Gone;
                            viewHolder.ButtonsLayout.Visibility = ViewStates.Gone;

                            viewHolder.MultipleMarkerView.SetPadding(16, 16, 16, 16);

                            var rlp = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
                            rlp.SetMargins(2, 2, 2, 2);
                            viewHolder.Container.LayoutParameters = rlp;

                            Bitmap thumbnailBitmap = null;
                            if (CommonUtils.IsFileExistsAndValid(bookmark.MediaThumbnailUrl))
                            {
                                thumbnailBitmap = BitmapFactory.DecodeFile(bookmark.MediaThumbnailUrl);
                                viewHolder.Image.SetImageBitmap(thumbnailBitmap);
                            }
                            else
                            {
                                // With no valid thumbnail, one is generated off the UI thread from
                                // the full media and then decoded for the cell. The continuation
                                // runs on the UI thread, and skips a holder rebound to another row.
                                Task.Run(() =>
                                {
                                    var bitmap = BitmapFactory.DecodeFile(bookmark.MediaUrl);
                                    CommonUtils.SaveThumbnail(bitmap, bookmark.MediaThumbnailUrl);
                                    thumbnailBitmap = BitmapFactory.DecodeFile(bookmark.MediaThumbnailUrl);
                                }).ContinueWith(t =>
                                {
                                    if (viewHolder.Bookmark == bookmark)
                                    {
                                        viewHolder.Image.SetImageBitmap(thumbnailBitmap);
                                    }
                                }, TaskScheduler.FromCurrentSynchronizationContext());

                            }
                        }
                        else
                        {
                            // List rows show everything with no margins and decode the full media
                            // file on the UI thread.
                            viewHolder.ProfileLayout.Visibility = ViewStates.Visible;
                            viewHolder.Divider.Visibility = ViewStates.Visible;
                            viewHolder.ButtonsLayout.Visibility = ViewStates.Visible;

                            viewHolder.MultipleMarkerView.SetPadding(24, 24, 24, 24);

                            var rlp = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
                            rlp.SetMargins(0, 0, 0, 0);
                            viewHolder.Container.LayoutParameters = rlp;

                            var bitmap = BitmapFactory.DecodeFile(bookmark.MediaUrl);

                            viewHolder.Image.SetImageBitmap(bitmap);

                            // A missing thumbnail is written in the background from the bitmap
                            // just decoded, so grid mode can use it later.
                            if (CommonUtils.IsFileExistsAndValid(bookmark.MediaThumbnailUrl) == false)
                            {
                                Task.Run(() =>
                                {
                                    CommonUtils.SaveThumbnail(bitmap, bookmark.MediaThumbnailUrl);
                                });
                            }

                            Bitmap profileBitmap = null;
                            // The profile picture is read from a copy in the app folder named from
                            // the URL, or downloaded otherwise. It is set only if the holder still
                            // shows this bookmark when the load completes.
                            Task.Run(async () =>
                            {
                                var storedProfilePath = System.IO.Path.Combine(AppUtils.AppDir, LocalUtils.GetFileName(bookmark.ImageMetadata.ProfileUrl));
                                if (System.IO.File.Exists(storedProfilePath))
                                {
                                    profileBitmap = Android.Graphics.BitmapFactory.DecodeFile(storedProfilePath);
                                }
                                else
                                {
                                    profileBitmap = await CommonUtils.GetImageBitmapFromUrlAsync(bookmark.ImageMetadata.ProfileUrl);
                                }
                            }).ContinueWith(t =>
                            {
                                if (viewHolder.Bookmark == bookmark)
                                {
                                    viewHolder.ProfileImage.SetImageBitmap(profileBitmap);
                                }
                            }, TaskScheduler.FromCurrentSynchronizationContext());
                        }

                        // Markers for video and for grouped bookmarks are reset on every bind, so
                        // recycled holders never keep another row's markers.
                        viewHolder.VideoMarkerView.Visibility = bookmark.ImageMetadata.IsVideo ? ViewStates.Visible : ViewStates.Gone;
                        viewHolder.MultipleMarkerView.Visibility = LocalUtils.IsMultiple(bookmark) ? ViewStates.Visible : ViewStates.Gone;

                        // The selection look comes from the shared array at this position, so it
                        // follows the same FilteredData indexes as the clicks.
                        var isSelected = IsItemSelected(position);
                        viewHolder.Container.SetBackgroundResource(isSelected ? Resource.Drawable.rounded_button_accent : Resource.Drawable.rounded_view);
                        UpdateImageColorFilter(viewHolder.Image, isSelected);
                        UpdateButtonsAvailabilities(viewHolder, isSelected);
                        break;
                }
            }

            public override int ItemCount
            {
                get
                {
                    return FilteredData == null ? 0 : FilteredData.Count();
                }
            }

            /// <summary>
            /// Each relay forwards a holder click to the matching public event and does nothing
            /// when it has no subscriber.
            /// </summary>
            private void OnClick(object view, int position)
            {
                ItemClick?.Invoke(view, position);
            }

            private void OnLongClick(object view, int position)
            {
                ItemLongClick?.Invoke(view, position);
            }

            private void OnRemoveBookmarkClick(object view, int position)
            {
                ItemRemoveBookmarkClick?.Invoke(view, position);
            }

            private void OnShareClick(object view, int position)
            {
                ItemShareClick?.Invoke(view, position);
            }

            private void OnShareUrlClick(object view, int position)
            {
                ItemShareUrlClick?.Invoke(view, position);
            }

            private void OnMoreActionsClick(object view, int position)
            {
                ItemMoreActionsClick?.Invoke(view, position);
            }

            private void OnViewOnInstagramClick(object view, int position)
            {
                ItemViewOnInstagramClick?.Invoke(view, position);
            }

            private void OnProfileImageClick(object view, int position)
            {
                ProfileImageClick?.Invoke(view, position);
            }

            /// <summary>
            /// Returns -1 when there is no term; otherwise the first case-insensitive match
            /// position in the value.
            /// </summary>
            private int IndexOfSearchQuery(string value)
            {
                if (!string.IsNullOrEmpty(_lastSearchTerm))
                {
                    return value.ToLower().IndexOf(_lastSearchTerm.ToLower(), StringComparison.OrdinalIgnoreCase);
                }
                return -1;
            }

            /// <summary>
            /// An empty query sorts Bookmarks and shows every row again. Otherwise the matches are
            /// found by a case-insensitive name search over a copy of Bookmarks, kept in its order,
            /// and FilteredData is rebuilt with new row objects while ListItems stays whole. The
            /// activity ends action mode before calling this, since the old positions no longer
            /// apply.
            /// </summary>
            public bool OnQueryTextChange(string newText)
            {
                _lastSearchTerm = newText;
                if (string.IsNullOrEmpty(newText))
                {
                    SortBookmarks();
                    UpdateItems(Bookmarks, _inGridView);
                    return true;
                }

                newText = newText.ToLower();

                var toBeSearched = new List<Bookmark>();
                toBeSearched.AddRange(Bookmarks);
                var count = toBeSearched.Count;
                var results = new List<Bookmark>();

                for (var i = 0; i < count; i++)
                {
                    var info = toBeSearched.ElementAt(i);
                    if (info.ImageMetadata.UserName.Contains(newText, StringComparison.OrdinalIgnoreCase))
                    {
                        results.Add(info);
                    }
                }

                FilteredData.Clear();
                foreach (var b in results)
                {
                    var contentItem = new ContentItem() { Bookmark = b };
                    FilteredData.Add(contentItem);
                }
                NotifyDataSetChanged();
                return true;
            }

            /// <summary>
            /// Submit is treated as handled and changes nothing; filtering happens as the text
            /// changes.
            /// </summary>
            public bool OnQueryTextSubmit(string newText)
            {
                return true;
            }

            /// <summary>
            /// Switching the layout keeps the rows shown and the search over all bookmarks.
            /// </summary>
            public void OnLayoutManagerChanged(bool inGridView)
            {
                _inGridView = inGridView;
                NotifyDataSetChanged();
            }

            /// <summary>
            /// Base for rows; each constant is both a row kind and the RecyclerView view type.
            /// </summary>
            public abstract class ListItem
            {
                public const int TypeHeader = 0;
                public const int TypeContent = 1;

                public abstract int GetListItemType();
            }

            /// <summary>
            /// A row showing one bookmark.
            /// </summary>
            public class ContentItem : ListItem
            {
                public Bookmark Bookmark { get; set; }

                public override int GetListItemType()
                {
                    return TypeContent;
                }
            }

            /// <summary>
            /// A row holding only a title string, bound to the header layout.
            /// </summary>
            public class HeaderItem : ListItem
            {
                public string Header { get; set; }

                public override int GetListItemType()
                {
                    return TypeHeader;
                }
            }
        }
    }
}
