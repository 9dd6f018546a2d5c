/*
 * Fragment that inflates the music_sheet_display layout without attaching it to the container. It
 * keeps the view in _mSheetView and hands it to the host as its content.
 */
using Android.OS;
using Android.Views;
using AndroidX.Fragment.App;

namespace TelvaLia
{
    public class MusicSheetDisplayFragment : Fragment
    {
        private View _mSheetView;

        public MusicSheetDisplayFragment()
        {
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater,container,savedInstanceState);            

            _mSheetView = inflater.Inflate(Resource.Layout.music_sheet_display,container,false);
         

            return _mSheetView;
        }


    }
}
