using System;
using System.Reflection;

using Android.OS;
using Android.Runtime;
using AndroidX.Fragment.App;
using Android.Widget;
using Android.Views;
using Android.App;
using AndroidCommons.Core;

using SolnoLor.Common.Logging;
using SolnoLor.Common.Enums;

namespace TelvaLia.Dialogs
{
    /// <summary>
    /// Dialog fragment to choose an alternative clef.
    /// </summary>
    public class ClefChooserDialogFragment : AndroidX.Fragment.App.DialogFragment
    {
        /// <summary>
        /// Set by the caller before showing the dialog; it is passed unchanged with the chosen clef
        /// and may be null if never set.
        /// </summary>
        public global::SolnoLor.MusicalScore.Graphical.GraphicalInstructions.GraphicalClefInstruction GraphicalClefInstruction;

        /// <summary>
        /// Called upon creating the dialog. Used to create the dialog and fill in the actions.
        /// </summary>
        /// <param name="savedInstanceState">Bundle of saved state, informing about previously inserted data.</param>
        /// <returns>Finished dialog.</returns>
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            base.OnCreateDialog(savedInstanceState);

            // Create AlertDialog Builder and LayoutInflater to access its methods
            AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
            // Inflated with no parent because a dialog's content view has none at this point.
            View view = Activity.LayoutInflater.Inflate(Resource.Layout.ChooseClef, null);
            builder.SetView(view);

            // Add EventHandlers to OnClick method
            view.FindViewById<ImageButton>(Resource.Id.chooseClef1).Click += onClefButtonClick;
            view.FindViewById<ImageButton>(Resource.Id.chooseClef2).Click += onClefButtonClick;
            view.FindViewById<ImageButton>(Resource.Id.chooseClef3).Click += onClefButtonClick;
            view.FindViewById<ImageButton>(Resource.Id.chooseClef4).Click += onClefButtonClick;
            view.FindViewById<ImageButton>(Resource.Id.chooseClef5).Click += onClefButtonClick;
            view.FindViewById<ImageButton>(Resource.Id.chooseClef6).Click += onClefButtonClick;

            // Set title
            builder.SetTitle(Resource.String.choose_clef);

            return builder.Create();
        }

        private void onClefButtonClick(object sender, EventArgs e)
        {
            try
            {
                var core = global::AndroidCommons.Core.AndroidCore.Core;

                // If the sender is not an ImageButton, clickedButton is null and the access that
                // follows throws into the catch below.
                ImageButton clickedButton = sender as ImageButton;

                // Dismiss dialog
                Dismiss();
                // Give query result to MainCore
                if (clickedButton.Id == Resource.Id.chooseClef1)
                {
                    // Each button id maps to the fixed clef key passed with QueryType.ClefChange;
                    // an id outside the six sends no result.
                    core.queryResult(QueryType.ClefChange, "CclefA", GraphicalClefInstruction);
                }
                else if (clickedButton.Id == Resource.Id.chooseClef2)
                {
                    core.queryResult(QueryType.ClefChange, "CclefT", GraphicalClefInstruction);
                }
                else if (clickedButton.Id == Resource.Id.chooseClef3)
                {
                    core.queryResult(QueryType.ClefChange, "Fclef", GraphicalClefInstruction);
                }
                else if (clickedButton.Id == Resource.Id.chooseClef4)
                {
                    core.queryResult(QueryType.ClefChange, "Gclef", GraphicalClefInstruction);
                }
                else if (clickedButton.Id == Resource.Id.chooseClef5)
                {
                    core.queryResult(QueryType.ClefChange, "GclefOctave", GraphicalClefInstruction);
                }
                else if (clickedButton.Id == Resource.Id.chooseClef6)
                {
                    core.queryResult(QueryType.ClefChange, "GclefOctaveUp", GraphicalClefInstruction);
                }
            }
            catch (Exception exception)
            {
                // Failures are only logged with the class and method name, so a click that throws
                // leaves the score unchanged without telling the user.
                MethodBase method = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.ERROR, String.Format("{0}: {1}", method.DeclaringType.Name, method.Name), exception);
            }
        }
    }
    }
