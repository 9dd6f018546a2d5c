// Resource ids of the app, as an Android build generates them from the files beside this one
// (layout/, menu/, drawable/, values/). Every id is a const int because the code uses them as
// case labels. The number is 0x7f, the type (01 array ... 08 style), then the index in the type.
namespace TelvaLia
{
    public partial class Resource
    {
        public partial class Array
        {
            public const int addsourcearray = 0x7f010001;
            public const int modearray = 0x7f010002;
            public const int sortingarray = 0x7f010003;
            public const int titlemodearray = 0x7f010004;
        }

        public partial class Color
        {
            public const int accent = 0x7f020001;
            public const int colorAccent = 0x7f020002;
            public const int color_accent = 0x7f020003;
            public const int color_msg_green = 0x7f020004;
            public const int color_msg_orange = 0x7f020005;
            public const int color_msg_red = 0x7f020006;
            public const int material_blue = 0x7f020007;
        }

        public partial class Drawable
        {
            public const int LaunchImage = 0x7f030001;
            public const int action_share_black = 0x7f030002;
            public const int file = 0x7f030003;
            public const int folder = 0x7f030004;
            public const int ic_add = 0x7f030005;
            public const int ic_apt = 0x7f030006;
            public const int ic_close = 0x7f030007;
            public const int ic_delete = 0x7f030008;
            public const int ic_ipm = 0x7f030009;
            public const int ic_listen_white_48dp = 0x7f03000a;
            public const int ic_loop = 0x7f03000b;
            public const int ic_metronome = 0x7f03000c;
            public const int ic_pause_white_48dp = 0x7f03000d;
            public const int ic_play_arrow_24dp = 0x7f03000e;
            public const int ic_play_arrow_white_48dp = 0x7f03000f;
            public const int ic_reset = 0x7f030010;
            public const int icon_foreground = 0x7f030011;
            public const int list_item_shape_background = 0x7f030012;
            public const int logo_processed = 0x7f030013;
            public const int musescore_logo = 0x7f030014;
            public const int pelledex_logo = 0x7f030015;
        }

        public partial class Id
        {
            public const int CABDeleteButton = 0x7f040001;
            public const int CABDeselectAllButton = 0x7f040002;
            public const int CABSelectAllButton = 0x7f040003;
            public const int MusicSheetComposer = 0x7f040004;
            public const int MusicSheetDownloadButton = 0x7f040005;
            public const int MusicSheetImageView = 0x7f040006;
            public const int MusicSheetInstrumentation = 0x7f040007;
            public const int MusicSheetTitle = 0x7f040008;
            public const int action_about = 0x7f040009;
            public const int action_add_source = 0x7f04000a;
            public const int action_apt_settings = 0x7f04000b;
            public const int action_choose_mode = 0x7f04000c;
            public const int action_goto = 0x7f04000d;
            public const int action_ipm_settings = 0x7f04000e;
            public const int action_modify_instument = 0x7f04000f;
            public const int action_modify_layout = 0x7f040010;
            public const int action_modify_playback = 0x7f040011;
            public const int action_modify_tempo = 0x7f040012;
            public const int action_modify_transpose = 0x7f040013;
            public const int action_modify_tune = 0x7f040014;
            public const int action_search = 0x7f040015;
            public const int action_set_loops = 0x7f040016;
            public const int action_show_as_list = 0x7f040017;
            public const int action_sorting = 0x7f040018;
            public const int action_titlemode = 0x7f040019;
            public const int action_toggle_apt = 0x7f04001a;
            public const int action_toggle_ipm = 0x7f04001b;
            public const int action_toggle_loop = 0x7f04001c;
            public const int action_toggle_metronome = 0x7f04001d;
            public const int apt_instruments_list_item_instrument_checkbox = 0x7f04001e;
            public const int apt_instruments_list_item_instrument_label = 0x7f04001f;
            public const int button_add = 0x7f040020;
            public const int button_add_to_library = 0x7f040021;
            public const int button_back_to_cursor = 0x7f040022;
            public const int button_deselectAll = 0x7f040023;
            public const int button_selectAll = 0x7f040024;
            public const int button_start_the_piece = 0x7f040025;
            public const int button_start_the_piece_playback_mode = 0x7f040026;
            public const int checkBox_RecordIpm = 0x7f040027;
            public const int checkBox_setIpm = 0x7f040028;
            public const int chooseClef1 = 0x7f040029;
            public const int chooseClef2 = 0x7f04002a;
            public const int chooseClef3 = 0x7f04002b;
            public const int chooseClef4 = 0x7f04002c;
            public const int chooseClef5 = 0x7f04002d;
            public const int chooseClef6 = 0x7f04002e;
            public const int colorableRefreshViewOverlay = 0x7f04002f;
            public const int downloader_dialog_open_pelledex_button = 0x7f040030;
            public const int downloader_input_token = 0x7f040031;
            public const int downloader_paste_token = 0x7f040032;
            public const int fab_play_pause = 0x7f040033;
            public const int fab_reset = 0x7f040034;
            public const int filebrowserrow_ImageView = 0x7f040035;
            public const int filebrowserrow_TextView = 0x7f040036;
            public const int instrument_chooser_list = 0x7f040037;
            public const int instrument_group_name = 0x7f040038;
            public const int instrument_item_checkbox = 0x7f040039;
            public const int instrument_item_name = 0x7f04003a;
            public const int instrument_list_row_instrument_textview = 0x7f04003b;
            public const int instrument_list_row_sound_name_textview = 0x7f04003c;
            public const int instruments_list_view = 0x7f04003d;
            public const int ipm_result_dialog_completion_progressbar = 0x7f04003e;
            public const int ipm_result_dialog_composer = 0x7f04003f;
            public const int ipm_result_dialog_intonation_progressbar = 0x7f040040;
            public const int ipm_result_dialog_intonation_text = 0x7f040041;
            public const int ipm_result_dialog_music_tempo = 0x7f040042;
            public const int ipm_result_dialog_notes_hit_progressbar = 0x7f040043;
            public const int ipm_result_dialog_notes_hit_text = 0x7f040044;
            public const int ipm_result_dialog_play_recording_button = 0x7f040045;
            public const int ipm_result_dialog_rhythm_progressbar = 0x7f040046;
            public const int ipm_result_dialog_rhythm_text = 0x7f040047;
            public const int ipm_result_dialog_share_button = 0x7f040048;
            public const int ipm_result_dialog_shareable_try = 0x7f040049;
            public const int ipm_result_dialog_title = 0x7f04004a;
            public const int ipm_result_dialog_total_score_text = 0x7f04004b;
            public const int ipm_result_recording_layout = 0x7f04004c;
            public const int ipm_result_share_recording_button = 0x7f04004d;
            public const int label_currentTempo = 0x7f04004e;
            public const int library_grid_image_view = 0x7f04004f;
            public const int library_grid_text = 0x7f040050;
            public const int library_grid_text_composer = 0x7f040051;
            public const int library_grid_text_title = 0x7f040052;
            public const int library_gridview = 0x7f040053;
            public const int listView1 = 0x7f040054;
            public const int listView_IpmActive = 0x7f040055;
            public const int listView_LayoutList = 0x7f040056;
            public const int listView_files = 0x7f040057;
            public const int loopPauseIndicator = 0x7f040058;
            public const int loop_dialog_constant_button = 0x7f040059;
            public const int loop_dialog_count_in_repeat_checkbox = 0x7f04005a;
            public const int loop_dialog_end_speed_picker = 0x7f04005b;
            public const int loop_dialog_increasing_button = 0x7f04005c;
            public const int loop_dialog_pause_picker = 0x7f04005d;
            public const int loop_dialog_start_speed_picker = 0x7f04005e;
            public const int loop_dialog_step_speed_picker = 0x7f04005f;
            public const int measurePicker = 0x7f040060;
            public const int musicsheetsearch_sheetfinder_selectiondialog_listview = 0x7f040061;
            public const int musicsheetsearch_sheetfinder_selectiondialog_listview_progressbar = 0x7f040062;
            public const int notesArea = 0x7f040063;
            public const int playControls = 0x7f040064;
            public const int playbackSettingsDialogList = 0x7f040065;
            public const int playbacksettingscontrolmute = 0x7f040066;
            public const int playbacksettingscontrolsolo = 0x7f040067;
            public const int playbacksettingscontrolvolume = 0x7f040068;
            public const int playbacksettingscontrolvolume1 = 0x7f040069;
            public const int playbacksettingsname = 0x7f04006a;
            public const int progressBar = 0x7f04006b;
            public const int refreshViewIndicatorProgressBar = 0x7f04006c;
            public const int sayHelloLayout = 0x7f04006d;
            public const int search = 0x7f04006e;
            public const int tempo_bpm_picker = 0x7f04006f;
            public const int tempo_dialog_count_in_checkbox = 0x7f040070;
            public const int textView_hlName = 0x7f040071;
            public const int textView_layoutelementName = 0x7f040072;
            public const int toggleButton_toggleHighlight = 0x7f040073;
            public const int toggleButton_toggleInstrumentView = 0x7f040074;
            public const int transpose_dialog_parts_listview = 0x7f040075;
            public const int transpose_dialog_picker = 0x7f040076;
            public const int transpose_transposing_voices_listview = 0x7f040077;
            public const int transpose_transposing_voices_selection_checkbox = 0x7f040078;
            public const int transpose_transposing_voices_selection_name = 0x7f040079;
            public const int transpose_transposing_voices_selection_value = 0x7f04007a;
            public const int tune_dialog_picker = 0x7f04007b;
        }

        public partial class Layout
        {
            public const int ChooseClef = 0x7f050001;
            public const int FooterView = 0x7f050002;
            public const int MusicSheetLayout = 0x7f050003;
            public const int MusicSheetLayoutGrid = 0x7f050004;
            public const int MusicsheetListItem = 0x7f050005;
            public const int PelledexSearch = 0x7f050006;
            public const int PracticeBird = 0x7f050007;
            public const int SheetViewer = 0x7f050008;
            public const int alerttitle2 = 0x7f050009;
            public const int apt_instruments_list_all = 0x7f05000a;
            public const int apt_instruments_list_item = 0x7f05000b;
            public const int dialog_ipm_settings = 0x7f05000c;
            public const int downloader_token_dialog = 0x7f05000d;
            public const int filebrowserrow = 0x7f05000e;
            public const int gotomeasure_dialog = 0x7f05000f;
            public const int instrument_chooser = 0x7f050010;
            public const int instrument_group_row = 0x7f050011;
            public const int instrument_item_row = 0x7f050012;
            public const int instrument_list_row_layout = 0x7f050013;
            public const int instrumentslist = 0x7f050014;
            public const int ipm_result_dialog = 0x7f050015;
            public const int ipmitem = 0x7f050016;
            public const int ipmtitle = 0x7f050017;
            public const int layout_simple_file_chooser = 0x7f050018;
            public const int layoutitem = 0x7f050019;
            public const int layoutlist = 0x7f05001a;
            public const int loop_dialog = 0x7f05001b;
            public const int music_sheet_display = 0x7f05001c;
            public const int musicsheet_playback_dialog = 0x7f05001d;
            public const int musicsheetsearch_sheetfinder = 0x7f05001e;
            public const int playback_settings_dialog = 0x7f05001f;
            public const int playbacksettings = 0x7f050020;
            public const int transpose_dialog = 0x7f050021;
            public const int transpose_part_row = 0x7f050022;
            public const int transposeingvoices_row_view = 0x7f050023;
            public const int transposing_instrument_settings = 0x7f050024;
            public const int tune_dialog = 0x7f050025;
        }

        public partial class Menu
        {
            public const int LibrarySelection = 0x7f060001;
            public const int library_menu = 0x7f060002;
            public const int musicsheetsearch_menu = 0x7f060003;
            public const int searchable_list_activity_menu = 0x7f060004;
            public const int sheet_viewer_menu = 0x7f060005;
        }

        public partial class String
        {
            public const int DSA_APT_Permission_MSG_Text = 0x7f070001;
            public const int DSA_APT_Permission_MSG_Title = 0x7f070002;
            public const int DSA_Button_Text = 0x7f070003;
            public const int DSA_Free_Version_Playback_MSG_Text = 0x7f070004;
            public const int DSA_Free_Version_Playback_MSG_Title = 0x7f070005;
            public const int DSA_IPM_Permission_MSG_Text = 0x7f070006;
            public const int DSA_IPM_Permission_MSG_Title = 0x7f070007;
            public const int DSA_Pelledex_Preview_MSG_Text = 0x7f070008;
            public const int DSA_Pelledex_Preview_MSG_Title = 0x7f070009;
            public const int DSA_Pocket_Conductor_Button_Text = 0x7f07000a;
            public const int DSA_Pocket_Conductor_Limits_Text = 0x7f07000b;
            public const int DSA_Pocket_Conductor_Limits_Title = 0x7f07000c;
            public const int Download = 0x7f07000d;
            public const int Loading = 0x7f07000e;
            public const int Mode = 0x7f07000f;
            public const int Open = 0x7f070010;
            public const int Opening = 0x7f070011;
            public const int PelledexLibAdd_Alert = 0x7f070012;
            public const int PelledexLibAdd_As_Session = 0x7f070013;
            public const int PelledexLibAdd_As_Session_Failed = 0x7f070014;
            public const int PelledexLibAdd_Success = 0x7f070015;
            public const int Sorting = 0x7f070016;
            public const int UpgradeNotice_SuggestionClef = 0x7f070017;
            public const int about_text = 0x7f070018;
            public const int about_title = 0x7f070019;
            public const int add_to_library = 0x7f07001a;
            public const int addsource = 0x7f07001b;
            public const int alert_PitchHighlight = 0x7f07001c;
            public const int app_feature_intro = 0x7f07001d;
            public const int app_feature_intro_app_desc = 0x7f07001e;
            public const int app_name = 0x7f07001f;
            public const int application_mode = 0x7f070020;
            public const int apt_follow_all = 0x7f070021;
            public const int back_to_cursor = 0x7f070022;
            public const int choose_clef = 0x7f070023;
            public const int count_in = 0x7f070024;
            public const int count_in_repeat = 0x7f070025;
            public const int dialog_error_message = 0x7f070026;
            public const int dialog_goto_title = 0x7f070027;
            public const int dialog_instrument_chooser_title = 0x7f070028;
            public const int dialog_ok = 0x7f070029;
            public const int dismiss = 0x7f07002a;
            public const int dontShowAgain = 0x7f07002b;
            public const int file_browser_info_text = 0x7f07002c;
            public const int file_browser_info_title = 0x7f07002d;
            public const int filebrowser_add = 0x7f07002e;
            public const int filebrowser_deselect_all = 0x7f07002f;
            public const int filebrowser_select_all = 0x7f070030;
            public const int goto_play_from_here = 0x7f070031;
            public const int goto_start_here = 0x7f070032;
            public const int ipm_feature_intro = 0x7f070033;
            public const int ipm_feature_intro_app_desc = 0x7f070034;
            public const int ipm_instruments = 0x7f070035;
            public const int ipm_record = 0x7f070036;
            public const int ipm_result_completion = 0x7f070037;
            public const int ipm_result_dialog_share_error = 0x7f070038;
            public const int ipm_result_dialog_share_subject = 0x7f070039;
            public const int ipm_result_dialog_tempo = 0x7f07003a;
            public const int ipm_result_intonation = 0x7f07003b;
            public const int ipm_result_notes_hit = 0x7f07003c;
            public const int ipm_result_play_recording = 0x7f07003d;
            public const int ipm_result_rhythm = 0x7f07003e;
            public const int ipm_result_share = 0x7f07003f;
            public const int ipm_result_share_recording = 0x7f070040;
            public const int ipm_result_total_score = 0x7f070041;
            public const int layout_highlight = 0x7f070042;
            public const int layout_visible = 0x7f070043;
            public const int layout_warning_need_to_display_one_part = 0x7f070044;
            public const int lib_alert_cancel = 0x7f070045;
            public const int lib_alert_ok = 0x7f070046;
            public const int library_deletesheetmessage = 0x7f070047;
            public const int library_deletesheetmessage_plural = 0x7f070048;
            public const int library_deletesheetssheettitle = 0x7f070049;
            public const int loop_constant = 0x7f07004a;
            public const int loop_dialog_title = 0x7f07004b;
            public const int loop_increasing = 0x7f07004c;
            public const int menu_about = 0x7f07004d;
            public const int menu_apt = 0x7f07004e;
            public const int menu_apt_settings = 0x7f07004f;
            public const int menu_delete = 0x7f070050;
            public const int menu_ipm = 0x7f070051;
            public const int menu_layout = 0x7f070052;
            public const int menu_loop = 0x7f070053;
            public const int menu_metronome = 0x7f070054;
            public const int menu_show_as_list = 0x7f070055;
            public const int msg_warning_tagsRelocated = 0x7f070056;
            public const int musicsheetsearch_search_hint = 0x7f070057;
            public const int path_emptyfolder = 0x7f070058;
            public const int path_internalstorage = 0x7f070059;
            public const int path_parentfolder = 0x7f07005a;
            public const int path_sdcard = 0x7f07005b;
            public const int pelledex_expired_title = 0x7f07005c;
            public const int permission_microphone_request = 0x7f07005d;
            public const int permission_microphone_title = 0x7f07005e;
            public const int playback_mute = 0x7f07005f;
            public const int playback_solo = 0x7f070060;
            public const int script03_download_tile = 0x7f070061;
            public const int search = 0x7f070062;
            public const int setting_title_Ipm = 0x7f070063;
            public const int settings_est_message_playback_while_pitch_monitor = 0x7f070064;
            public const int settings_fileselector_error = 0x7f070065;
            public const int settings_playback_settings = 0x7f070066;
            public const int str_instruments = 0x7f070067;
            public const int tempo_dialog_title = 0x7f070068;
            public const int titlemode = 0x7f070069;
            public const int token_get = 0x7f07006a;
            public const int token_hint = 0x7f07006b;
            public const int token_paste = 0x7f07006c;
            public const int transpose_dialog_text = 0x7f07006d;
            public const int transpose_dialog_title = 0x7f07006e;
            public const int tune_dialog_text = 0x7f07006f;
            public const int tune_dialog_title = 0x7f070070;
            public const int txt_action_transpose_transposing_voices = 0x7f070071;
            public const int upgrade_notice_text = 0x7f070072;
            public const int upgrade_notice_title = 0x7f070073;
            public const int warning_permission_denied = 0x7f070074;
        }

        public partial class Style
        {
            public const int PsMainTheme = 0x7f080001;
        }
    }
}
