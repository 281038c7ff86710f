/*
 * Holds the program's fixed configuration and its saved, per-installation settings in one
 * serializable class. Compile-time constants and static getters supply relative paths, time
 * limits, mail templates and server addresses, and the URL properties join the first server entry,
 * a directory taken from Global and a relative script path. A single shared instance comes from
 * the type's static initializer, and Initialize or ConfirmInitialize must run on an object before
 * its admin-mail members are used. Save writes the public read/write properties to an XML file
 * through a temporary copy, and Load and Save also pass through to the separate admin mail state.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Linq;
using System.Threading;

namespace FenveRen
{
    /// <summary>
    /// Marks the class for runtime binary serialization. The XML file that Save writes comes from
    /// XmlSerializer, which works from public members and does not need this attribute.
    /// </summary>
    [System.Serializable]
    public class ProgramSettings
    {
        #region static members
        /// <summary>
        /// Every const here is a compile-time value that the compiler copies into each assembly
        /// that uses it, so a change reaches other assemblies only after they are rebuilt. Consts
        /// and statics are also left out of the XML that Save writes.
        /// </summary>
        public const string PROGRAM_NAME                                                 = "FenveRen";
        public const string SUPPORT_EMAIL_ADDRESS                                        = "help@productsite.example";
        public const string PROGRAM_EXECUTABLE_NAME                                      = "FenveRen.exe";
        /// <summary>
        /// Each _MINUS_EXTENSION value must equal its executable name with the .exe ending removed.
        /// Nothing derives one from the other, so both need the same edit.
        /// </summary>
        public const string PROGRAM_EXECUTABLE_NAME_MINUS_EXTENSION											 = "FenveRen";
        public const string CONFIGURATOR_EXECUTABLE_NAME                                 = "FenveRenConfigure.exe";
        public const string CONFIGURATOR_EXECUTABLE_NAME_MINUS_EXTENSION                 = "FenveRenConfigure";
        public const string LAUNCHER_EXECUTABLE_NAME                                     = "FenveRenLauncher.exe";
        public const string POP3_DLL                                                     = "Pop3MimeClient.dll";
        public const string WATCHER_EXECUTABLE_NAME                                      = "FenveRenWatcher.exe";
        public const string WATCHER_EXECUTABLE_NAME_MINUS_EXTENSION                      = "FenveRenWatcher";
        public const string BIGBUTTON_EXECUTABLE_NAME                                    = "FenveRenBigButtonLauncher.exe";
        public const string BIGBUTTON_EXECUTABLE_NAME_MINUS_EXTENSION                    = "FenveRenBigButtonLauncher";
        /// <summary>
        /// javaw is the Java launcher that runs without a console window. It is given here as a
        /// bare process name, in the style of the other _MINUS_EXTENSION entries.
        /// </summary>
        public const string JAVA_EXECUTABLE_NAME_MINUS_EXTENSION                         = "javaw";
        public const int DIALOG_BRINGTOFRONT_DELAY_MS                                    = 10000; //10 seconds


    // DIRECTORIES
        public const string STATIC_ADMIN_DIRECTORY                                       = "Admin\\";
        /// <summary>
        /// Each directory constant is a relative path ending in a backslash, so a file name can be
        /// appended directly. Unless a caller adds a base path, these resolve against the process's
        /// current directory.
        /// </summary>
        public const string STATIC_DELETED_USERS_DIRECTORY                               = "Admin\\Recycled\\Users\\";
        public const string USER_DIRECTORY                                               = "Users\\";
        public const string TEMP_DIRECTORY                                               = "Admin\\Temp\\";
        public const string UNZIP_DIRECTORY                                              = "Admin\\Temp\\Unzip\\";
        public const string UTILS_DIRECTORY                                              = "Binaries\\Bin_utils\\";
        public const string LOGS_DIRECTORY                                               = "Logs\\";
        public const string UPDATE_DIRECTORY                                             = "Admin\\Updates\\";
    //FILES
        public const string PROGRAM_SETTINGS_FILENAME                                    = "Admin\\program_settings.xml";
        public const string PROGRAM_SETTINGS_ADMIN_EMAIL_STATE_FILENAME                  = "Admin\\program_settings_admin_email_state.xml";
        public const string USER_SETTINGS_FILENAME                                       = "user_settings.xml";
        public const string USER_BOOKMARKS_FILENAME                                      = "user_bookmarks.xml";
        public const string USER_STATE_INFO_FILENAME                                     = "user_state_info.xml";
        public const string USER_VALIDATION_SENT_MAIL_FILENAME                           = "user_validation_sent_mail.xml";
        public const string USER_JUNK_MAIL_FILENAME                                      = "user_junk_mail.xml";
        public const string USER_NON_SYNCHRONIZED_SETTINGS_FILENAME                      = "user_no_sync_settings.xml";

    // LOG FILES
        public const string LOG_FILE_NAME                                                = "logfile";
        /// <summary>
        /// Both log names are stems without an extension. Combined with LOG_FILE_EXTENSION they
        /// give names such as errors.txt.
        /// </summary>
        public const string LOG_FILE_ERROR_NAME                                          = "errors";
        public const string LOG_FILE_EXTENSION                                           = ".txt";

    //USAGE STATS
        public const string RELATIVE_USAGE_DIRECTORY                                     = "Admin\\Usage\\";
        /// <summary>
        /// This path spells out RELATIVE_USAGE_DIRECTORY as text instead of building on it, so
        /// moving that directory means changing both lines.
        /// </summary>
        public const string PROGRAM_USAGE_STATS_FILE                                     = "Admin\\Usage\\usageToPOST.xml";

    //POST QUEUE
        public const string POST_QUEUE_DIRECTORY                                         = "Admin\\POST_queue\\";
        /// <summary>
        /// The lower-priority and sent folders sit inside POST_QUEUE_DIRECTORY, so deleting or
        /// moving that folder takes both with it.
        /// </summary>
        public const string POST_QUEUE_LOWER_PRIORITY_DIRECTORY                          = "Admin\\POST_queue\\LowerPriority\\";
        public const string POST_QUEUE_SENT_DIRECTORY                                    = "Admin\\POST_queue\\Sent\\";
        public const string SALT_FOR_HASH                                                = "SALT_PLACEHOLDER";
        public const string CRYPTO_KEY                                                   = "KEY_HERE";
        public const string DOWNLOADING_SENT_MAIL_LOG_FILE_NAME                          = "DownloadSentMail_logfile";
        public const string POST_LOG_FILE_NAME                                           = "POST_logfile";
        

    //UPDATES
        public const string MAIL_SERVER                                                  = "productsite.example";
        public const int FILE_READ_COUNT_RETRIES                                         = 20;
        public const int FREE_DISK_SPACE_NEEDED_TO_START_PROGRAM_MB                      = 5;     // in MegaBytes

    //USERS
        public const int MULTIUSER_IDLE_TIME_BEFORE_LOGOUT_SECONDS                       = 900;
        /// <summary>
        /// This is declared static, not const, so Save leaves it out and any code can reassign it
        /// at run time.
        /// </summary>
        public static int LOGIN_MAX_STREET_CHARACTERS                                    = 30;

    //HELP
        public const string HELP_PHONE_NUMBER                                            = "1-800-555-0100";
        public const string HELP_EMAIL                                                   = "support@productsite.example";
        public const string HELP_WEB                                                     = "http://www.productsite.example/support/";
        /// <summary>
        /// This is one shared array, so a change to an element is seen by every reader, unlike the
        /// getter-backed lists below, which hand out a fresh array on each read. The last three
        /// entries are fragments rather than full addresses.
        /// </summary>
        public static string[] IGNORE_THESE_EMAIL_ADDRESSES                              = new string[] {   "root@localhost", 
                                                                                                             "mailer-daemon", 
                                                                                                             "noreply",
                                                                                                             "no-reply",
																																														};

        // account to send incoming mail that is incompatible with POP server so it can be recognized
        public const string INCOMPATIBLE_EMAIL_ACCOUNT                                   = "incompatibleemails@productsite.example";
        /// <summary>
        /// Display name for INCOMPATIBLE_EMAIL_ACCOUNT. That account is also the only entry of
        /// SENT_EMAIL_RECIPIENTS_TO_IGNORE.
        /// </summary>
        public const string INCOMPATIBLE_EMAIL_NAME                                      = "Incompatible Emails";
        public const string ERRORS_EMAIL_ADDRESS                                         = "errors@productsite.example";
        public const string ERRORS_EMAIL_SENDER_STRING                                   = "FenveRenErrorReporting";
        public const string USER_SENT_MAIL_CC_SUFIX                                      = "_sent";

    // ADMIN EMAIL
        public static readonly string[] NOTIFICATION_EMAIL_SUBJECT_LINES                 = new string[] {EMAIL_INVALID_ATTACHMENTS_SUBJECT, EMAIL_TOO_LARGE_EMAIL_SUBJECT,"got your email, but there's one more step!",
                                                                                                                 "You have been added to", "Success! Added email address to", "address book addition confirmed!",
                                                                                                                 EMAIL_NEW_CONTACT_PHOTO_CONFIRMATION_SUBJECT
                                                                                                                };
        /// <summary>
        /// NOTIFICATION_EMAIL_SUBJECT_LINES above can reference consts declared further down
        /// because const values are fixed at compile time, so static initialization order does not
        /// matter. Its literal entries are fragments of the subject templates below, cut so that no
        /// FLAG_ token remains in them.
        /// </summary>
        public const string ADMIN_EMAIL                                                  = "admin@productsite.example";
        public const string ADMIN_NO_SERVER_STRING                                       = "could not contact server";
        public const string ADMIN_KEYWORD_NEW_ZIP_FILE                                   = "New Files";
        public const string ADMIN_KEYWORD_DELETE_USER                                    = "Delete User";

		/// <summary>
		/// The Junk, Outgoing and Sent folders below are built from this constant at compile time,
		/// so renaming it moves all three. For example, the Junk folder becomes
		/// Admin\AdminEmails\Junk\.
		/// </summary>
		public const string ADMIN_EMAIL_DIRECTORY                                        = "Admin\\AdminEmails\\";
        public const string ADMIN_EMAIL_JUNK_DIRECTORY                                   = ADMIN_EMAIL_DIRECTORY + "Junk\\";
        public const string ADMIN_EMAIL_OUTGOING_DIRECTORY                               = ADMIN_EMAIL_DIRECTORY + "Outgoing\\";
        public const string ADMIN_EMAIL_SENT_DIRECTORY                                   = ADMIN_EMAIL_DIRECTORY + "Sent\\";
        public const string ADMIN_LOG_FILENAME                                           = "admin_logfile";
        public const string ADMIN_LOG_FILE_EXTENSION                                     = ".txt";
        /// <summary>
        /// This is a count of characters, not bytes.
        /// </summary>
        public const int ADMIN_SIZE_OF_LOG_TO_SEND_IN_ERROR_CHARS                        = 4400;

        /// <summary>
        /// This is typed long, unlike the int limits around it, so it compares directly with
        /// FileInfo.Length, which is also a long.
        /// </summary>
        public const long MAX_LOG_FILE_SIZE                                              = 589824;

        public const string ADMIN_CRYPTO_KEY                                             = "ADMIN_KEY_PLACEHOLDER_24";

        // FenveRen specific
        public const string LICENSE_MAIL_SERVER                                          = "productsite.example";
        /// <summary>
        /// LicenseEmailAccount and GUEST_EMAIL_ACCOUNT append this after an @, and
        /// EMAIL_ADDRESS_SUFFIX lists it. Changing it changes every account name this class builds.
        /// </summary>
        public const string LICENSE_EMAIL_SUFFIX                                         = "productsite.example";

        /// <summary>
        /// Holds a base URL with its scheme and a trailing slash rather than a bare address. Each
        /// read builds a new one-element array, and GetCurrentServerAddress takes element 0, so
        /// extra entries would not change which server is used.
        /// </summary>
        public static string[] SERVER_IP_ADDRESSES
        {
            get { return new string[] { "http://productsite.example/" }; }
        }

        /// <summary>
        /// GetCurrentMonitorServerURL, and through it HTTP_LICENSE_TRACKING_RECORD_URL, returns
        /// element 0 unchanged. Unlike the main server entry, this one has nothing appended to it.
        /// </summary>
        public static string[] SERVER_MONITOR_IP_ADDRESSES
        {
            get { return new string[] { "http://monitorsite.example/monitor/public/clients" }; }
        }

        public const string IP_ADDRESS_EMAIL                                             = "ipaddress@productsite.example";

        public const int CONTACT_VERIFICATION_MAIL_RESEND_AFTER_TIME_DAYS                = 30;
        public const int CONTACT_VERIFICATION_MAIL_MAX_ATTEMPTS                          = 2;

        /// <summary>
        /// ConfirmInitialize accepts a looked-up software type only if it equals one of these three
        /// strings exactly, case included. The three are the two SOFTWARE_TYPE_ consts and the
        /// literal both.
        /// </summary>
        public static string[] VALID_SOFTWARE_TYPES_USED
        {
            get { return new string[] { SOFTWARE_TYPE_HOME, SOFTWARE_TYPE_INSTITUTION, "both" }; }
        }
        /// <summary>
        /// Holds the same value that MakeDefaultSettings writes into ShutDownMode.
        /// MakeDefaultSettings names ShutDownOptions.ExitToWindows directly rather than reading
        /// this const.
        /// </summary>
        public const ShutDownOptions DEFAULT_SHUTDOWN_HOME                               = ShutDownOptions.ExitToWindows;

        // GUEST USER ACCOUNT DETAILS
        public const string GUEST_ACCOUNT_NAME                                           = "Guest";       //name of account
        /// <summary>
        /// GUEST_USER_DIRECTORY joins GUEST_ACCOUNT_NAME, the license serial number, a comma and
        /// this value.
        /// </summary>
        public const string GUEST_ACCOUNT_FIRST_NAME                                     = "XXX";

    // SPECIAL FOLDERS
        public const string RELATIVE_ADMIN_RECYCLED_DIRECTORY                            = "Admin\\Recycled\\";
        /// <summary>
        /// Unlike RELATIVE_ADMIN_RECYCLED_DIRECTORY on the line above, this has no Admin prefix.
        /// </summary>
        public const string RELATIVE_RECYCLED_DIRECTORY                                  = "Recycled\\";

    // WEATHER
        public const string CITY                                                         = "London";
        public const string WEATHER_PAGE                                                 = "weather.html";

    //WEB BROWSER
        public const string STATIC_DATA_DIRECTORY                                        = "Data\\";
        /// <summary>
        /// The graphics, sounds and speech folders nest by compile-time concatenation.
        /// STATIC_SPEECH_DIRECTORY becomes Data\Sounds\Speech\, the same text that
        /// SOUND_SPEECH_PATH spells out by hand, so a move needs both lines changed.
        /// </summary>
        public const string STATIC_GRAPHICS_DIRECTORY                                    = STATIC_DATA_DIRECTORY + "Graphics\\";
        public const string STATIC_SOUNDS_DIRECTORY                                      = STATIC_DATA_DIRECTORY + "Sounds\\";
        public const string STATIC_SPEECH_DIRECTORY                                     = STATIC_SOUNDS_DIRECTORY + "Speech\\";
        public const string STATIC_EXECUTABLE_DIRECTORY                                  = "Binaries\\";
        /// <summary>
        /// This gives Binaries\Games\, the base for every game path below.
        /// </summary>
        public const string STATIC_GAMES_DIRECTORY                                       = STATIC_EXECUTABLE_DIRECTORY + "Games\\";
        /// <summary>
        /// Each read builds a new array, so a caller can sort or change its copy without affecting
        /// later reads. Several streets appear twice, once abbreviated and once spelled out, as in
        /// Ann St. and Ann Street.
        /// </summary>
        public static string[] FAKE_STREET_NAMES
        {
            get
            {
                return new string[] {
                                      "Western Rd.",
                                      "Oxford St.",
                                      "Springbank Dr",
                                      "Springbank Drive",
                                      "Commissioners Rd E",
                                      "Hamilton Rd",
                                      "King St.",
                                      "Queen St.",
                                      "Richmond St.",
                                      "Sarnia Road",
                                      "Highbury Ave",
                                      "Fanshawe Park Rd.",
                                      "Riverside Dr.",
                                      "Riverside Drive",
                                      "Wharncliffe Rd S",
                                      "Maitland St.",
                                      "Maitland Street",
                                      "Mill St.",
                                      "Dufferin Ave",
                                      "Wellington Rd. S",
                                      "Wellington Rd. N",
                                      "Victoria St.",
                                      "William Street",
                                      "Princess Ave",
                                      "Princess Avenue",
                                      "Ann St.",
                                      "Ann Street",
                                      "Empress Ave",
                                      "Empress Avenue",
                                      "Talbot St.",
                                      "Talbot Street",
                                      "Adelaide St.",
                                      "Adelaide Street",
                                      "CherryHill Pl",
                                      "CherryHill Place",
                                      "Queens Ave",
                                      "Evans Blvd.",
                                      "Tweedsmuir Ave.",
                                    };
            }
        }

        public const string BROWSER_BLANK_URL                                            = "about:blank";
        public const int BROWSER_SCROLL_STEPSIZE                                         = 300;
        /// <summary>
        /// 15 * 1000 ms is 15 seconds. The check interval and the timeout below are equal.
        /// </summary>
        public const int WEB_BROWSER_HTTP_REQUEST_TIMEOUT_CHECK_INTERVAL_MS              = 15 * 1000;
        public const int WEB_BROWSER_HTTP_REQUEST_TIMEOUT                                = 15 * 1000;
        /// <summary>
        /// This length is counted in characters.
        /// </summary>
        public const int MAX_WEBPAGE_TITLE_LENGTH                                        = 30;

        // games
        public const string YOU_NAME_IT_FILE                                             = STATIC_GAMES_DIRECTORY + @"YouNameIt_Standalone\YouNameIt-Standalone.jar";
        /// <summary>
        /// Each game path is STATIC_GAMES_DIRECTORY plus a verbatim subpath; Memory, for example,
        /// becomes Binaries\Games\Memory\Memory.html. The .jar entries are Java archives, and the
        /// .html entries are web pages.
        /// </summary>
        public const string TIC_TAC_TOE_FILE                                             = STATIC_GAMES_DIRECTORY + @"XsAndOs_Standalone\XsAndOs-Standalone.jar";
        public const string SIMON_SAYS_FILE                                              = STATIC_GAMES_DIRECTORY + @"SimonSays_Improved\SimonSays.html";
        public const string MEMORY_FILE                                                  = STATIC_GAMES_DIRECTORY + @"Memory\Memory.html";
        public const string SOLITAIRE_FILE                                               = STATIC_GAMES_DIRECTORY + @"Solitaire_Standalone\Solitaire-Standalone.jar";
        public const string CONNECT4_FILE                                                = STATIC_GAMES_DIRECTORY + @"LineUp4_Standalone\LineUp4-Standalone.jar";
        public const string NAME_THAT_TUNE_FILE                                          = STATIC_GAMES_DIRECTORY + @"NameThatTune_Standalone\NameThatTune-Standalone.jar";
        public const string WHO_WHAT_WHERE_FILE                                          = STATIC_GAMES_DIRECTORY + @"WhoWhatWhere_Standalone\WhoWhatWhere-Standalone.jar";
        public const string SIMPLE_LIFE_TRIVIA_FILE                                      = STATIC_GAMES_DIRECTORY + @"SimpleLifeTrivia_Standalone\SimpleLifeTrivia-Standalone.jar";
        public const string CRIBBAGE_FILE                                                = STATIC_GAMES_DIRECTORY + @"Cribbage_Standalone\Cribbage-Standalone.jar";

        public const string CARD_MENU                                                   = "CARD_MENU";
        public const string TRIVIA_MENU                                                 = "TRIVIA_MENU";
        public const string BOARD_MENU                                                  = "BOARD_MENU";
        public const string MISC_MENU                                                   = "MISC_MENU";
        
        /// <summary>
        /// All four menu keys above end with this text, and none of the game file paths contains
        /// it. A test for this ending therefore tells a menu key from a game path.
        /// </summary>
        public const string COMMON_MENU_FLAG                                            = "_MENU";

        // KEYBOARD
        public static Keys[] KEYS_TO_REJECT
        {
            get
            {
                // A new array is built on each read. It holds arrow and paging keys, Tab, the
                // Windows and application keys, Caps Lock, the volume keys and the browser back
                // and forward keys.
                return new Keys[] {
                                    Keys.Right, Keys.Left, Keys.Up, Keys.Down, Keys.PageDown,
                                    Keys.PageUp, Keys.Home, Keys.End, Keys.Tab, Keys.LWin,
                                    Keys.RWin, Keys.Apps, Keys.CapsLock, Keys.Capital, Keys.PageDown,
                                    Keys.PageUp, Keys.VolumeDown, Keys.VolumeUp, Keys.PageDown, Keys.BrowserBack,
                                    Keys.BrowserForward
                                  };
            }
        }
        /// <summary>
        /// These are the label texts shown on special on-screen keys. The shift key shows one of
        /// two texts, depending on the case it would switch to.
        /// </summary>
        public const string KEYBOARD_DELETE_TEXT                                        = "Delete";
        public const string KEYBOARD_SHIFT_TEXT_UPPER                                   = "UPPER CASE";
        public const string KEYBOARD_SHIFT_TEXT_LOWER                                   = "lower";
        public const string KEYBOARD_SPACEBAR_TEXT                                      = "Space";
        public const string KEYBOARD_ENTER_TEXT                                         = "New Line";

        public const double KEYBOARD_MARGIN_BETWEEN_KEYS                                = 7;
        public const int KEYBOARD_NUMBER_OF_DANGER_KEYS_TO_HIT_BEFORE_ASKING_TO_ENABLE  = 3;  // how many of these must the user hit

        // PHOTO
        public const string PHOTO_RELATIVE_PHOTO_DIRECTORY                               = "Photos\\";
        public const string PHOTO_RELATIVE_ORIGINAL_PHOTO_DIRECTORY                      = "Originals\\";
        public const string PHOTO_RELATIVE_OPTIMIZED_PHOTO_DIRECTORY                     = "Optimized\\";
        public const string PHOTO_RELATIVE_THUMBNAILS_PHOTO_DIRECTORY                    = "Thumbnails\\";
        public const string PHOTO_DELETE_QUESTION_TEXT                                   = "Delete this photo?";
        public const int PHOTO_NUMBER_OF_PHOTOS_TO_JUMP_OVER                             = 10;
        public const double PHOTO_THUMBNAIL_SCALE_FACTOR                                 = 7.0;
        public const double PHOTO_BUTTON_ROW_WIDTH                                       = 201;
        public const double PHOTO_THUMBNAIL_ROW_WIDTH                                    = 161;
        public const double PHOTO_SCALE_FACTOR                                           = 2.5;
        public const double PHOTO_MAIN_VIEWER_MARGIN                                     = 20;
        /// <summary>
        /// readonly only fixes which array the field points to; any code can still change its
        /// elements, and every reader sees the change. Entries are lower case with a leading dot,
        /// so a comparison needs the extension in the same form.
        /// </summary>
        public static readonly string[] IMAGE_EXTENSIONS                                 = new string[] { ".jpg", ".png", ".gif", ".bmp" };

        // SOUND
        public static readonly string[] SOUND_EXTENSIONS                                 = new string[] { ".mp3" };
        /// <summary>
        /// Command-line options for the lame.exe encoder below: an average bitrate of 56 kbit/s,
        /// mono output, and resampling to 22.05 kHz, which matches SOUND_SAMPLING_FREQUENCY of
        /// 22050 Hz.
        /// </summary>
        public const string SOUND_MP3_ENCODER_OPTIONS                                    = "--abr 56 -mm --resample 22.05";
        public const string SOUND_MP3_ENCODER_EXE_NAME                                   = "lame.exe";
        public const string SOUND_MP3_DECODER_EXE_NAME                                   = "male.exe";
        /// <summary>
        /// 300 seconds caps a recording at five minutes. The three-second lead-in on the next line
        /// is a separate count.
        /// </summary>
        public const int SOUND_MAX_RECORDING_LENGTH_SECONDS                              = 300;
        public const int SOUND_RECORDING_LEADIN_SECONDS                                  = 3;
        public const int SOUND_SPEECH_VOLUME                                             = 100;
        public const int SOUND_PLAYER_VOLUME                                             = 80;
        public const int SOUND_SPEECH_SYNTH_RATE                                         = -2;
        public const string SOUND_SPEECH_PATH                                            = "Data\\Sounds\\Speech\\";
        public const string SOUND_TEMPORARY_FILENAME                                     = "message.wav";
        /// <summary>
        /// This carries the bare token FLAG rather than a FLAG_ name like the mail templates. This
        /// class never replaces it.
        /// </summary>
        public const string SOUND_MP3_FILENAME                                           = "Voice mail from FLAG.mp3";
        public const string SOUND_ANSWERING_MACHINE_BEEP                                 = STATIC_SOUNDS_DIRECTORY + "answering_machine_beep.wav";
        public const string SOUND_RECORDING_PROMPT                                       = "Leave a message after the beep.";
        public const int SOUND_SAMPLING_FREQUENCY                                        = 22050;
        public const int SOUND_MAX_TIME_TO_WAIT_FOR_MP3_CONVERSION_MS                    = 3000;
        public const int SOUND_MP3_TO_WAV_CONVERSION_DIVIDER                             = 2; //down-sample our mp3's recorded by the 44100khz audiohook to be 22050

        //Zip
        public const string ZIP_PROGRAM_COMMAND_LINE                                     = UTILS_DIRECTORY + "FastZip.exe";
        /// <summary>
        /// The value starts and ends with a space, so it can sit between the program path above and
        /// a file name without extra separators, as in ZIP_PROGRAM_COMMAND_LINE +
        /// ZIP_PROGRAM_EXTRACT_PARAMETERS + name.
        /// </summary>
        public const string ZIP_PROGRAM_EXTRACT_PARAMETERS                               = " -r -x ";

        // CONTACTS
        public static string[] SENT_EMAIL_RECIPIENTS_TO_IGNORE                             // we still defiantly want to save these emails, so don't add to derived sent mail attributes, but don't save recipient addresses as contacts
        {
            // Built from INCOMPATIBLE_EMAIL_ACCOUNT on each read, so it always matches that const.
            get { return new string[] { INCOMPATIBLE_EMAIL_ACCOUNT }; }
        }
        public static string[] AUTO_ACCEPTED_EMAIL_ADDRESSES
        {
            // Holds HELP_EMAIL as its only entry, in a new array on each read.
            get { return new string[] { HELP_EMAIL }; }
        }
        public static string[] SPECIAL_EMAIL_ADDRESSES
        {
            get { return new string[] { "customizer@productsite.example", "customizer@vendorsite.example" }; }
        }
        /// <summary>
        /// Has the same number of entries as SPECIAL_EMAIL_ADDRESSES, two, and both entries hold
        /// the same sender name.
        /// </summary>
        public static string[] SPECIAL_EMAIL_SENDERS
        {
            get { return new string[] { "FenveRen Customizer", "FenveRen Customizer" }; }
        }
        public const string RELATIVE_CONTACTS_DIRECTORY                                  = "Contacts\\";
        /// <summary>
        /// Single-character strings. Besides sentence punctuation they include both angle brackets.
        /// </summary>
        public static string[] EMAIL_URL_TRAILING_PUNCTUATION_TO_SKIP
        {
            get { return new string[] { ".", ",", "!", ">", "<" }; }
        }
        public const double CONTACT_PHOTO_SCALE_FACTOR                                   = 3.0;
        public const string HYPERLINK_TOOLTIP                                            = "Click here to visit this website!";
        public const int SCROLL_MOUSE_HELD_DOWN_WAIT_MILLISECONDS                        = 400; //wait 400ms before scrolling is initiated when you hold the button down
        public const int BUTTON_DEBOUNCE_TIME_MILLISECONDS                               = 600; //wait at least this long before doing the function of the button again.


        //RUNTIME
        public const int MAINMENU_IDLE_TIME_BEFORE_SCREENSAVER_IN_MS                     = 240000;
        /// <summary>
        /// The idle limits here mix units. The main-menu limit above is 240000 ms, which is four
        /// minutes, while this one and the login limits are in seconds, so 120 is two minutes.
        /// </summary>
        public const int SINGLE_USER_IDLE_TIME_BEFORE_RESTARTING_AND_UPDATING_SECONDS    = 120;
        public const int GAME_JAVA_BRINGTOFRONT_TIME_IN_MS                               = 4000;
        public const int LOGIN_IDLE_TIMER_BACK_LOGIN_SCREEN_SEC                          = 120;
        public const int LOGIN_IDLE_AT_TOUCH_TO_BEGIN_SCREEN_SEC                         = 15;
        /// <summary>
        /// Two screen-saver file names, one per Windows version going by the const names. Both are
        /// bare file names with no directory.
        /// </summary>
        public const string SCREEN_SAVER_TO_RUN_FILENAME_VISTA                           = "PhotoScreensaver.scr";
        public const string SCREEN_SAVER_TO_RUN_FILENAME_XP                              = "ssmypics.scr";
        /// <summary>
        /// 55 * 60 * 1000 is 3,300,000 ms, or 55 minutes.
        /// </summary>
        public const int TIMER_SEND_MONITOR_INFO_INTERVAL_MS                             = 55 * 60 * 1000;

    //LAUNCHER ARGUMENTS
        public const string LAUNCHER_ARGUMENT_TO_RESTART_BECAUSE_NEWUPDATE               = "restart_because_updated";
        /// <summary>
        /// The update argument and its _DONT_RESTART variant share a prefix, and the plain restart
        /// value is a prefix of all four others. Any test on these arguments must compare whole
        /// values, because a prefix or Contains test on a shorter one also matches the longer ones.
        /// </summary>
        public const string LAUNCHER_ARGUMENT_TO_RESTART_BECAUSE_NEWUPDATE_DONT_RESTART  = "restart_because_updated_dont_restart";
        public const string LAUNCHER_ARGUMENT_TO_RESTART_BECAUSE_CRASH                   = "restart_because_crash";
        public const string LAUNCHER_ARGUMENT_TO_RESTART_BECAUSE_RESTART                 = "restart";
        public const string LAUNCHER_ARGUMENT_TO_RESTART_BECAUSE_REMOTE_COMMAND          = "restart_remote_command";
        /// <summary>
        /// restarted is a prefix of the other two values in this group, so the same whole-value
        /// comparison applies here.
        /// </summary>
        public const string FENVEREN_RESTARTED_FROM_NEWUPDATE                           = "restarted_updated";
        public const string FENVEREN_RESTARTED_FROM_CRASH                               = "restarted_crashed";
        public const string FENVEREN_RESTARTED_FROM_RESTART                             = "restarted";
        public const int SHUTDOWN_SPLASH_SHOWTIME_MS                                     = 3000;

    //EMAIL
        public const double EMAIL_SCALE_DOWN_FROM_CONTACT_IMAGE_FACTOR                   = 2.0;
        public const string EMAIL_RELATIVE_EMAIL_DIRECTORY                               = "Emails\\";
        public const string EMAIL_RELATIVE_EMAIL_TO_SEND_DIRECTORY                       = "Outbox\\";
        public const string EMAIL_RELATIVE_SENT_EMAIL_DIRECTORY                          = "Sent Messages\\";
        public const string EMAIL_RELATIVE_DOWNLOAD_SENT_EMAIL_DIRECTORY                 = "Downloaded Sent Messages\\";
        /// <summary>
        /// Built at compile time from the line above, giving Downloaded Sent Messages\Attachments\.
        /// Several directory names here contain spaces, so a command line that passes them as
        /// arguments needs quoting.
        /// </summary>
        public const string EMAIL_RELATIVE_DOWNLOAD_SENT_EMAIL_ATTACHMENTS_DIRECTORY     = EMAIL_RELATIVE_DOWNLOAD_SENT_EMAIL_DIRECTORY + "Attachments\\";
        public const string EMAIL_RELATIVE_CONTROL_HISTORY_DIRECTORY                     = "Control History\\";
        public const string EMAIL_SOUND_DIRECTORY                                        = "Voicemail\\";
        public const string EMAIL_DELETE_QUESTION_TEXT                                   = "Delete this email?";
        /// <summary>
        /// The preview length is counted in characters.
        /// </summary>
        public const int EMAIL_NUMBER_OF_PREVIEW_CHARACTERS                              = 80;

        public const int EMAIL_SCROLL_LINE_STEPSIZE                                      = 13;
        public const int EMAIL_LINES_IN_INPUT_MESSAGE_BEFORE_SCROLLBARS_APPEAR           = 2;
        public const int EMAIL_LINES_AVAILABLE_IN_INPUT_COMPOSE_PAGE                     = 7;
        public const int EMAIL_LINES_AVAILABLE_IN_INPUT_REPLY_PAGE                       = 6;
        public const int EMAIL_NUMBER_OF_WEBLINKS_TO_CREATE_BUTTONS_FOR                  = 2;
        public const int EMAIL_LINES_AVAILABLE_IN_EMAIL_READ_PAGE                        = 27;
        public const int EMAIL_LINES_AVAILABLE_IN_EMAIL_READNEW_PAGE                     = 32;
        /// <summary>
        /// This value is stated for a screen 768 pixels high, the same height as
        /// SCALING_SCREEN_HEIGHT_WE_DESIGNED_FOR. At 1080 pixels the same proportion gives 16.0 ×
        /// 1080 / 768 = 22.5.
        /// </summary>
        public const double EMAIL_TEXTBOX_PIXELS_PER_LINE_AT_768_HEIGHT                  = 16.0;
        public const string EMAIL_HEADER_KEY_RESPONDING_TO_MAIL_UID                      = "RespondingToMailUID";
        public const double EMAIL_FORM_VERTICAL_OFFSET_TO_SUBTRACT_FROM_TEXTBOX_DURING_SCROLL = 7.5;
        public const int EMAIL_FORM_OFFSET_TO_SUBTRACT_FROM_TEXTBOX_SIZE_DURING_CREATION = -5;
        public const double EMAIL_NEW_FORM_VERTICAL_OFFSET_TO_SUBTRACT_FROM_TEXTBOX_DURING_SCROLL = 8.0;
        public const int EMAIL_NEW_FORM_OFFSET_TO_SUBTRACT_FROM_TEXTBOX_SIZE_DURING_CREATION = 4;
        public const double EMAIL_SCROLL_LINE_STEPSIZE_OFFSETPIXELS                      = 200;
        public const double EMAIL_MESSAGE_LIST_FONT_PADDING_BASE                         = 17;
        public const int EMAIL_TEXT_TO_SPEECH_NUMBER_OF_CHARACTERS_TO_READ_AT_ONCE       = 130;
        public const int EMAIL_TEXT_TO_SPEECH_NUMBER_OF_CHARACTERS_TO_LOOK_AHEAD_FOR_PUNCTUATION = 80;
        /// <summary>
        /// These two hours are on a 24-hour clock, so the pair marks a span from 7 in the morning
        /// to 22 in the evening.
        /// </summary>
        public const int EMAIL_HOUR_TO_START_ALLOWING_EMAIL_ANNOUNCEMENTS               = 7;
        public const int EMAIL_HOUR_TO_STOP_ALLOWING_EMAIL_ANNOUNCEMENTS                = 22;
        /// <summary>
        /// The string twin on the next line must hold the same number.
        /// EMAIL_TOO_LARGE_EMAIL_RESPONSE embeds the string, while MakeDefaultSettings turns this
        /// integer into a byte limit.
        /// </summary>
        public const int MAX_SIZE_OF_EMAILS_TO_DOWNLOAD_MEGABYTES                       = 11;
        public const string MAX_SIZE_OF_EMAILS_TO_DOWNLOAD_MEGABYTES_STRING              = "11";
        public const int EMAIL_NUMBER_OF_MINUTES_BEFORE_WRITING_TO_LOG                   = 5;
        public const string EMAIL_SUBJECT_CMD1_CONTACT_VERIFY                            = "Contact Verification";
        public const string EMAIL_SUBJECT_CMD1_CONTACT_PHOTO                             = "Contact Photo";
        public const string EMAIL_SUBJECT_CMD1_ADD_PERSON_TO_ADDRESS_BOOK                = "Add Person To Address Book";
        public const string EMAIL_SUBJECT_CMD1_UPDATE_BOOKMARKS                          = "Update Bookmarks";
        public const string EMAIL_SUBJECT_CMD1_UPDATE_STATE_INFO                         = "Update User State Info";
        public const string EMAIL_SUBJECT_DELETE_CONTACT_COMMAND                         = "Delete Contact";
        public const int EMAIL_TO_SEND_SUBJECT_LENGTH_FROM_BODY                          = 43; //subject is first line of body out of what might be 8 or 10 first lines of body
        
        // Email validation
        public const string WEB_CUSTOMIZE = "http://productsite.example/customize/c.php";
        public const string WEB_VOICEMAIL_INSTRUCTIONS = "http://productsite.example/help/voicemail.html";
        /// <summary>
        /// The _FILE paths are relative. They become complete only through
        /// WEB_CHANGEADD_CONTACT_PHOTO, WEB_VALIDATE and WEB_INTRO_TO_FENVEREN_CUSTOMIZATION near
        /// the end, which put the server address and Global.HeadServerDirectory in front.
        /// </summary>
        public const string WEB_CHANGEADD_CONTACT_PHOTO_FILE = "customize/changephoto.php";
        public const string WEB_VALIDATE_FILE = "customize/validate.php";
        public const string WEB_INTRO_TO_FENVEREN_CUSTOMIZATION_FILE = "customize/c.php";

        /// <summary>
        /// These private script paths are reachable only through the matching _URL properties in
        /// the PUBLIC URI STRINGS region. Those properties put the server address and
        /// Global.RelativePostDirectory in front of each path.
        /// </summary>
        private const string NETWORK_URL_ACCOUNTEXISTS  = "users/validaccount.php";
        private const string NETWORK_URL_FIRSTNAME      = "users/firstname.php";
        private const string NETWORK_URL_LASTNAME       = "users/lastname.php";
        private const string NETWORK_URL_PRIVATEPASSWORD = "users/private.php";
        private const string NETWORK_URL_LICENSES       = "users/licenses.php";
        private const string NETWORK_URL_CITY           = "users/city.php";
        private const string NETWORK_URL_SERIALNUMBER   = "users/serialnum.php";

        /// <summary>
        /// These follow the same pattern: each has a public _URL counterpart that adds the server
        /// address and Global.RelativePostDirectory.
        /// </summary>
        private const string HTTP_UPDATE_CONTACTS                       = "uploads/updateContactRecord.php";
        private const string HTTP_GET_CONTACTS                          = "emailer/getContactRecords.php";
        private const string HTTP_GET_INFO_ON_CONTACT                   = "uploads/getInfoOnContact.php";
        private const string HTTP_SEND_CONTACT_MESSAGE                  = "uploads/sendContactMessage.php";
        private const string HTTP_USER_SEND_NOTIFICATION_EMAILER        = "uploads/uploadUserSentValidationMail.php";
        private const string HTTP_USER_REGISTER_JUNK_MAIL               = "uploads/uploadUserJunkMail.php";

        // FenveRen 2.0
        private const string HTTP_LICENSE_TRACKING_RECORD       = "uploads/updateLicenseLocation.php";

        // premium customization urls
        private const string HTTP_GET_LIST_OF_USERS_ON_LICENSE          = "emailer/getUserAccountsForLicense.php";

        /// <summary>
        /// These are form field names sent in POST bodies, not paths, and nothing adds an address
        /// to them.
        /// </summary>
        public const string HTTP_POST_LICENSE_EMAIL                     = "licenseEmail";
        public const string HTTP_POST_LICENSE_PASSWORD                  = "licensePassword";
        private const string HTTP_CHECK_EMAIL_AND_LICENSE_NUM_PAIR      = "emailer/doesEmailandLicenseExist.php";
        private const string HTTP_CHECK_LICENSE_ACCOUNT                 = "emailer/validateLicense.php";
        private const string HTTP_GET_INFO_ON_USER                      = "emailer/getInfoOnUser.php";

        private const string HTTP_GET_CURRENT_TIME                      = "tools/currentTime.php";

        private const string HTTP_UPDATE_USER_FILES                     = "uploads/uploadUserFile.php";

        public const string HTTP_POST_USER_EMAIL                        = "userEmail";
        public const string HTTP_POST_USER_BOOKMARK_FILE                = "userBookmarkFile";
        public const string HTTP_POST_USER_SETTINGS_FILE                = "userSettingsFile";
        public const string HTTP_POST_USER_STATE_INFO_FILE              = "userStateInfoFile";
        public const string HTTP_POST_USER_VALIDATION_SENT_MAIL_FILE    = "userValidationSentMailFile";
        public const string HTTP_POST_USER_JUNK_MAIL_FILE               = "userJunkMailFile";
        public const string HTTP_POST_UPDATE_DATE_TIME                  = "updateTime";
        public const string HTTP_POST_UPDATE_WHICH_SOFTWARE_USED        = "softwareTypeUsed";

        /// <summary>
        /// Unlike its neighbours this path is public, yet it still reaches the server only through
        /// HTTP_GET_USERS_CONTACT_VALIDATION_STATUS_URL.
        /// </summary>
        public const string HTTP_GET_USERS_CONTACT_VALIDATION_STATUS   = "register/getUsersContactValidationStatus.php";

        public const string HTTP_POST_USER_ID_PARAM  = "userID";

        // usage statistics URL and parameters
        public const string HTTP_POST_USAGE_STATISTICS                  = "usage/addUsage.php";

        /// <summary>
        /// Field names for a usage record. The start and end times go in separate fields.
        /// </summary>
        public const string HTTP_POST_MAJOR_LABEL_PARAM                 = "majorLabel";
        public const string HTTP_POST_MINOR_LABEL_PARAM                 = "minorLabel";
        public const string HTTP_POST_TITLE_LABEL_PARAM                 = "titleLabel";
        public const string HTTP_POST_START_TIME_PARAM                  = "startTime";
        public const string HTTP_POST_END_TIME_PARAM                    = "endTime";
        public const string HTTP_POST_CODE                              = "code";

        /// <summary>
        /// 25,000 ms is 25 seconds for a single HTTP request.
        /// </summary>
        public const int HTTP_REQUEST_TIMEOUT_MS                = 25000;
        public const int TIME_BETWEEN_POSTS_SECONDS             = 5;
        public const int TIME_BETWEEN_LOW_PRIORITY_POSTS_SECONDS = 10;
        public const int TIME_BETWEEN_SCANNING_POST_DIRECTORY_SECONDS = 20;
        public const double TIME_BETWEEN_ADMINEMAIL_CHECKS_MINUTES = 3;
        public const int TIME_BETWEEN_GET_SENT_MAIL_CHECKS_SECONDS = 5;
        public const double TIME_BETWEEN_EMAIL_CHECKS = 5;
        /// <summary>
        /// The email-check intervals are doubles, so fractions of a minute are possible. The
        /// multi-user value of 0.1 minutes is 6 seconds.
        /// </summary>
        public const double TIME_BETWEEN_EMAIL_CHECKS_IN_MULTIUSER_MINUTES = 0.1;
        /// <summary>
        /// ConfirmInitialize puts this value back when the saved setting reads 0. That happens for
        /// a file written without the element, because loading keeps the field's initializer of 0.
        /// </summary>
        public const double DEFAULT_TIME_BETWEEN_POP_SERVER_CONNECTS_ON_ERROR_MINUTES = 5;
        public const int TIME_BETWEEN_LICENSE_TRACKING_CHECK_INTERVAL_DAYS = 1;
        /// <summary>
        /// NumberOfDaysLeftTillExpiry subtracts the days counted so far from this 15.
        /// </summary>
        public const int MAX_DAYS_WITH_INVALID_LICENSE = 15;
        
        // cool footers
        public const string EMAIL_FOOTER_TEXT                                           = "\n\n___________________________________________________________\rThis email was sent by the very easy-to-use FenveRen Computer System \n" + "Find out how to share photos and websites with FLAG_FIRSTNAME at:\n" + "FLAG_WEB_INTRO_TO_FENVEREN_CUSTOMIZATION?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE \n";
        /// <summary>
        /// EMAIL_FOOTER_TEXT above and the templates that follow carry FLAG_ tokens such as
        /// FLAG_USERNAME, FLAG_FIRSTNAME and FLAG_CODE, and this class never replaces them. The
        /// footer's query string places four tokens after u=, s=, c= and st=, and several templates
        /// below repeat that pattern.
        /// </summary>
        public const string EMAIL_VOICEMAIL_SUBJECT                                     = "You have a new voicemail message!";
        /// <summary>
        /// WEB_VOICEMAIL_INSTRUCTIONS is joined in the middle by compile-time concatenation. The
        /// first sentence, with the newlines that follow it, is also an entry of
        /// EMAIL_FOOTERS_TO_REMOVE.
        /// </summary>
        public const string EMAIL_VOICEMAIL_TEXT                                        = "\nFLAG_USERNAME has sent you a voicemail - an mp3 audio file is attached to this email.\n" + "\n" + "For instructions on how to download and play mp3 files click here:\n" + "\n" + WEB_VOICEMAIL_INSTRUCTIONS + " \n" + "\n" + "Note: You may reply to this message like you would any other email - you don't need to reply with a voicemail yourself.\n";
        /// <summary>
        /// This subject is also the first entry of NOTIFICATION_EMAIL_SUBJECT_LINES.
        /// </summary>
        public const string EMAIL_INVALID_ATTACHMENTS_SUBJECT                           = "Your email was sent with invalid attachments!";
        /// <summary>
        /// The body ends with a colon and a space, where text naming the removed attachments can
        /// follow. The closing lines are a separate const, EMAIL_INVALID_ATTACHMENTS_BODY_FOOTER,
        /// and its first two sentences match entries of EMAIL_FOOTERS_TO_REMOVE word for word.
        /// </summary>
        public const string EMAIL_INVALID_ATTACHMENTS_BODY                              = "Thank you for your email to FLAG_USERNAME.\n\n" +
                                                                                            "FLAG_USERNAME is using the FenveRen Computer System to easily manage their computer. \n\r" +
                                                                                            "The email you sent included an attachment that could not be processed by our system. FLAG_USERNAME has received your email with the following attachments removed: ";
        public const string EMAIL_INVALID_ATTACHMENTS_BODY_FOOTER                       = "Sorry for the inconvenience!\n\nP.S. If you have any issues or concerns whatsoever don't hesitate to contact us at FLAG_SUPPORT_EMAIL_ADDRESS.";
        /// <summary>
        /// This subject is also listed in NOTIFICATION_EMAIL_SUBJECT_LINES.
        /// </summary>
        public const string EMAIL_TOO_LARGE_EMAIL_SUBJECT                               = "Your email was too large!";
        /// <summary>
        /// The size in the text comes from MAX_SIZE_OF_EMAILS_TO_DOWNLOAD_MEGABYTES_STRING at
        /// compile time. The first two sentences are the same as in EMAIL_INVALID_ATTACHMENTS_BODY.
        /// </summary>
        public const string EMAIL_TOO_LARGE_EMAIL_RESPONSE                              = "Thank you for your email to FLAG_USERNAME.\n\n" +
                                                                                            "FLAG_USERNAME is using the FenveRen Computer System to easily manage their computer. \n\r" +
                                                                                            "The email you sent was too large. Currently FenveRen only accepts emails with total size up to " + MAX_SIZE_OF_EMAILS_TO_DOWNLOAD_MEGABYTES_STRING + " megabytes. If you are sending multiple items try sending each item in a separate message. If you have an image editor, you could also convert them to a smaller size and send them again. \n\r" +
                                                                                            "For more information please visit http://www.productsite.example/support/";

        /// <summary>
        /// A new array is built on each read. The first entry opens with an underscore rule and the
        /// sentence that opens EMAIL_FOOTER_TEXT. Other entries keep FLAG_USERNAME unreplaced, word
        /// for word as it appears in the templates above, so changing a template's wording needs
        /// the same change here.
        /// </summary>
        public static string[] EMAIL_FOOTERS_TO_REMOVE
        {
            get
            {
                return new string[] {
                                      "___________________________________________________________\rThis email was sent by the very easy-to-use FenveRen Computer System",
                                      "_________________________________________________________________",
                                      "------------------------------ Invite your mail contacts",
                                      "Thank you for your email to FLAG_USERNAME.",
                                      "Congratulations, you have added yourself to the addressbook of FLAG_USERNAME!",
                                      "FLAG_USERNAME is using the FenveRen Computer System to easily manage their computer.",
                                      "FLAG_USERNAME has sent you a voicemail - an mp3 audio file is attached to this email.\n\n",
                                      "--~",
                                      "_________",
                                    };
            }
        }

        // junk mail
        public const int EMAIL_JUNK_MONTHS_TO_KEEP                                      = 3;         // months to save spam locally
        public const string RELATIVE_JUNK_EMAIL_DIRECTORY                                = "Junk\\";  // relative to user email directory
        /// <summary>
        /// After FLAG_USERNAME this subject reads exactly like one of the literal fragments in
        /// NOTIFICATION_EMAIL_SUBJECT_LINES.
        /// </summary>
        public const string EMAIL_JUNK_EMAIL_SUBJECT                                    = "FLAG_USERNAME got your email, but there's one more step!";
        /// <summary>
        /// The link here is the token FLAG_WEB_VALIDATE plus the four query tokens. It cannot
        /// reference the WEB_VALIDATE property directly, because a property value is not a
        /// compile-time constant and cannot take part in a const.
        /// </summary>
        public const string EMAIL_JUNK_EMAIL_RESPONSE                                   = "\nHi, thanks for contacting FLAG_USERNAME.\n\nPlease validate your email address for FLAG_FIRSTNAME at:\n\nFLAG_WEB_VALIDATE?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE\n\nIt shouldn't take more than 10 seconds, and you only need to do it once!\n\nOnce validated you will be able to send emails to FLAG_FIRSTNAME as you would normally, and FLAG_FIRSTNAME won't have to worry about getting SPAM or fraudulent emails.\n\nThanks!\n\n\nP.S. You don't need to re-send your original email (listed below.) As soon as you verify your email address,  we will send your original email to FLAG_FIRSTNAME intact!\n\nP.P.S. If you have any trouble whatsoever don't hesitate to contact us at FLAG_SUPPORT_EMAIL_ADDRESS.";

        // add to address book emails
        public const string EMAIL_ADDED_TO_WHITELIST_BY_SOMEONE_ELSE_SUBJECT            = "You have been added to FLAG_USERNAME's address book";
        /// <summary>
        /// The WITH_PHOTO and NO_PHOTO bodies word the photo request differently. Both end in the
        /// link built from FLAG_WEB_CHANGEADD_CONTACT_PHOTO and the same four query tokens.
        /// </summary>
        public const string EMAIL_ADDED_TO_WHITELIST_BY_SOMEONE_ELSE_WITH_PHOTO          = "\nHi, this is a message to let you know that FLAG_USERNAME is on the Internet!\n\nFLAG_FIRSTNAME is using the FenveRen Computer System that uses a Visual Address Book to make it easy for FLAG_FIRSTNAME to read and write email.\n\nTo make things easier for FLAG_FIRSTNAME, each person in the Address Book has an identifying photo. Attached to this message is your current photo. If you want to change it to something else, it's really easy, just click this link:\n\nFLAG_WEB_CHANGEADD_CONTACT_PHOTO?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE\n";
        public const string EMAIL_ADDED_TO_WHITELIST_BY_SOMEONE_ELSE_NO_PHOTO            = "\nHi, this is a message to let you know that FLAG_USERNAME is on the Internet!\n\nFLAG_FIRSTNAME is using a visual address book to make it easy to read and write email. Each person in FLAG_FIRSTNAME's address book has a photo to identify them. It would be great if you had one too!\n\nTo add your photo (it's really easy) just click this link:\n\nFLAG_WEB_CHANGEADD_CONTACT_PHOTO?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE\n\nP.S. Your current address book photo is attached to this message.";
        /// <summary>
        /// Both subject consts in this group hold the same text. It starts with the fragment You
        /// have been added to from NOTIFICATION_EMAIL_SUBJECT_LINES.
        /// </summary>
        public const string EMAIL_ADDED_TO_WHITELIST_BY_THEMSELVES_SUBJECT              = "You have been added to FLAG_USERNAME's address book";
        public const string EMAIL_ADDED_TO_WHITELIST_BY_THEMSELVES                      = "\nHi, this message is to let you know that FLAG_USERNAME is on the Internet and that you have been added to their address book!\n\nYou may now email FLAG_FIRSTNAME normally, just as you would anyone else. If you sent an email prior to this one it will automatically be delivered to FLAG_FIRSTNAME, so you don't have to write it again!\n\nTo make things easier for FLAG_FIRSTNAME, each person in the Address Book has an identifying photo. Attached to this message is your current photo. If you want to change it to something else, it's really easy, just click this link:\n\nFLAG_WEB_CHANGEADD_CONTACT_PHOTO?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE\n";

        // new custom photo confirmation
        public const string EMAIL_NEW_CONTACT_PHOTO_CONFIRMATION_SUBJECT                 = "We got your custom address book photo - thanks!";
        /// <summary>
        /// Its subject, EMAIL_NEW_CONTACT_PHOTO_CONFIRMATION_SUBJECT above, is the last entry of
        /// NOTIFICATION_EMAIL_SUBJECT_LINES.
        /// </summary>
        public const string EMAIL_NEW_CONTACT_PHOTO_CONFIRMATION                         = "Hi!\n\nThis is the FenveRen Computer System writing on behalf of FLAG_USERNAME to let you know that we received your new address book photo. Next time FLAG_FIRSTNAME gets an email from you it will be tagged with your photo.\n\nTo change your photo in the future (it's really easy) just click this link:\n\nFLAG_WEB_CHANGEADD_CONTACT_PHOTO?u=FLAG_USERID&s=FLAG_SENDER_EMAILADDRESS&c=FLAG_CODE&st=FLAG_SOFTWARE_TYPE\n\nP.S. Your current address book photo is attached to this message.";

        public const int EMAIL_PRIVATE_PASSWORD_HASHCODE_LENGTH                          = 8;

        //save-to-disk files
        public const string EMAIL_EXTENSION                                              = ".xml";
        /// <summary>
        /// Emails and contacts share the .xml extension, so a file listing filtered by extension
        /// alone cannot tell them apart.
        /// </summary>
        public const string CONTACTS_EXTENSION                                           = ".xml";
        public const string DEFAULT_CONTACT_IMAGE                                        = "UnknownContact.png";
        /// <summary>
        /// This gives Data\Graphics\UnknownContact.png at compile time. The folder matches
        /// STATIC_GRAPHICS_DIRECTORY but is written out here instead of reusing it.
        /// </summary>
        public const string DEFAULT_CONTACT_IMAGE_FULLPATH                               = "Data\\Graphics\\" + DEFAULT_CONTACT_IMAGE;

        /// <summary>
        /// ConfirmInitialize compares a looked-up software type against these two values and the
        /// literal both, exactly and case-sensitively.
        /// </summary>
        public const string SOFTWARE_TYPE_HOME                                           = "home";
        public const string SOFTWARE_TYPE_INSTITUTION                                    = "institution";

        /// <summary>
        /// The reference screen size is 1024 × 768. Dividing a real size by these gives a scale
        /// factor; for example, 1280 / 1024 = 1.25 across.
        /// </summary>
        public const double SCALING_SCREEN_WIDTH_WE_DESIGNED_FOR                         = 1024;
        public const double SCALING_SCREEN_HEIGHT_WE_DESIGNED_FOR                        = 768;

        /// <summary>
        /// This gives Admin\ipaddress.txt.
        /// </summary>
        public const string IP_ADDRESS_FILE                                              = STATIC_ADMIN_DIRECTORY + "ipaddress.txt";
        
        public static string[] EMAIL_ADDRESS_SUFFIX
        {
            // Returns a new two-entry array on each read. The second entry follows whatever
            // LICENSE_EMAIL_SUFFIX holds.
            get { return new string[] { "monitorsite.example" , LICENSE_EMAIL_SUFFIX}; }
        }

        public static string[] TOP_LEVEL_DOMAIN_LIST
        {
            get
            {
                // Longer names such as com, info, net and travel come before the shorter names
                // they start with. The regex built from this list tries alternatives from left to
                // right, so the longer name is tried first.
                return new string[] 
        {"cat","ca","cc","cd","cf","cg","ch","ci","ck","cl","cm","cn","com","coop","co","cr","cu","cv","cx","cy","cz","om","org","ac","ad","aero","ae","af","ag","ai","al","am","an","ao","aq","arpa","ar","asia","as","at","au","aw","ax","az","ba","bb","bd","be","bf","bg","bh","biz","bi","bj","bm","bn","bo","br","bs","bt","bv","bw","by","bz","de","dj", "dk","dm","do","dz","ec","edu","ee","eg","er","es","et","eu","fi","fj","fk","fm","fo","fr","ga","gb","gd","ge","gf","gg","gh",
            "gi","gl","gm","gn","gov","gp","gq","gr","gs","gt","gu","gw","gy","hk","hm","hn","hr","ht","hu","id","ie","il","im","info","int","in","io","iq","ir","is","it","je","jm","jobs","jo","jp","ke","kg","kh","ki","km","kn","kp","kr","kw","ky","kz","la","lb","lc","li","lk","lr","ls","lt","lu","lv","ly","ma","mc","md","me","mg","mh","mil","mk",
            "ml","mm","mn","mobi","mo","mp","mq","mr","ms","mt","museum","mu","mv","mw","mx","my","mz","name","na","nc","net","ne","nf","ng","ni","nl","no","np","nr","nu","nz","pa","pe","pf","pg","ph","pk","pl","pm","pn","pro","pr","ps","pt","pw","py","qa","re","ro","rs","ru","rw","sa","sb","sc","sd","se","sg","sh","si","sj","sk","sl","sm","sn",
            "so","sr","st","su","sv","sy","sz","tc","td","tel","tf","tg","th","tj","tk","tl","tm","tn","to","tp","travel","tr","tt","tv","tw","tz","ua","ug","uk","um","us","uy","uz","va","vc","ve","vg","vi","vn","vu","wf","ws","ye","yt","yu","za","zm","zw"};
            }
        }

        /// <summary>
        /// This returns the network device descriptions whose mac addresses we don't want to consider.
        /// </summary>
        public static string[] MAC_DEVICES_TO_IGNORE
        {
            // Entries are lower-case fragments of device descriptions, not complete names.
            get { return new string[] { "1394", "intermediate", "miniport" }; }
        }

        /// <summary>
        /// This is the string of top level domains, used to build the regex string.
        /// </summary>
        public static string TOP_LEVEL_DOMAIN_LIST_FOR_REGEX                             
        {
            get
            {
                string[] tlds = TOP_LEVEL_DOMAIN_LIST;
                // The string starts empty and grows by concatenation, one pass per domain.
                string top_level_domain_list_for_regex = "";
                foreach (string tld in tlds)
                {
                    // Each pass appends one name and a bar, so three names a, b and c give a|b|c|
                    // before trimming.
                    top_level_domain_list_for_regex += (tld + "|");
                }

                // This drops the bar left after the last entry, giving cat|ca|…|zw. With an empty
                // list, Length - 1 would be -1 and Substring would throw
                // ArgumentOutOfRangeException, so the list must keep at least one entry.
                top_level_domain_list_for_regex = top_level_domain_list_for_regex.Substring(0, top_level_domain_list_for_regex.Length - 1);

                return top_level_domain_list_for_regex;

            }

        }

        /// <summary>
        /// Returns a valid url regex using the top level domain list, including sub domains.
        /// </summary>
        public static string VALID_URL_REGEX_STRING                                      
        {
            get
            { 
                // Before the host must come a whitespace character, an @ at the start of the text,
                // or an http or https scheme. Then come optional letter-only labels ending in
                // dots, one word label, a dot and a listed domain, optional path segments and
                // query pairs, and finally one whitespace or non-word character, which becomes
                // part of the match. Each read rebuilds the domain list and this string.
                return @"(\s|^@|http(s)?://)([a-zA-Z]*\.)*(\w+)(\.)(" + TOP_LEVEL_DOMAIN_LIST_FOR_REGEX + @")((/[a-zA-Z0-9%=&#-]*(\.\w+)?)(\?\w*=\w*(&\w*=\w*)*)?)*(\s|\W)" ;

            }
        }

        /// <summary>
        /// Saved through the public CurrentServerBranch property. Initialize sets it, and
        /// ConfirmInitialize overwrites it with Global.CurrentServerBranch once it gets past the
        /// software-type check.
        /// </summary>
        private string m_currentServerBranch                                            = null;

        /// <summary>
        /// Stays out of this object's XML because XmlSerializer writes only public members and this
        /// field is private. The attribute covers binary serialization. The mail state is written
        /// and read separately by the Save and Load calls that pass through to it.
        /// </summary>
        [NonSerialized]
        private ProgramMailState m_adminMailState                                       = null;

      //SETTINGS YOU MAKE ARE BELOW
        private bool m_restartRequested                                                 = false;

        #endregion

        /// <summary>
        /// Overwrites the mail, logging, shutdown, display and erase settings with fixed defaults,
        /// including port 110 (the standard POP3 port) and port 587 (the SMTP submission port). It
        /// leaves the license data, DefaultUser, Version, DisableTextToSpeech, ForceProgramToSpeak,
        /// DisableGuestLogin, AudioInputDevice, OldWallpaperPath, the IP and MAC addresses, the
        /// branding flag and the restart flag unchanged.
        /// </summary>
        public void MakeDefaultSettings()
        {
            m_idleTimeBeforeLoggingUserOutSeconds                       = MULTIUSER_IDLE_TIME_BEFORE_LOGOUT_SECONDS;
            TimeBetweenPOPServerConnectsOnErrorMinutes                  = DEFAULT_TIME_BETWEEN_POP_SERVER_CONNECTS_ON_ERROR_MINUTES;
            MailPort                                                    = 110;
            SMTPPort                                                    = 587;
            MaxNumEmailsToDownload                                      = 99;
            // 11 × 1024 × 1024 = 11,534,336 bytes, well within int range.
            MaxSizeOfEmailsToDownloadBytes                              = MAX_SIZE_OF_EMAILS_TO_DOWNLOAD_MEGABYTES * 1024 * 1024;
            // Reset to 0, so the next read of IncrementorForUniqueFilenames returns 1.
            m_incrementorForUniqueFilenames                             = 0;
            WebBrowserIsOffline                                         = false;
            m_writeSpeechToFile                                         = false;
            NumDaysWithInvalidLicense                                   = 0;
            // MinValue means no invalid day has been recorded yet. The first call to
            // InvalidInstanceOfProgramFound then counts at once, because the gap from MinValue is
            // far more than a day.
            LastInvalidDate                                             = DateTime.MinValue;
            m_startFenveRenWhenWindowsStarts                           = true;
            m_useFenveRenWatcher                                       = true;
            m_useBigStartButton                                         = false;
            // ExitToWindows replaces the field's own initializer, ShutDownComputer. A file loaded
            // without this element still comes back with ShutDownComputer.
            m_shutDownMode                                              = ShutDownOptions.ExitToWindows;
            m_recordUsageStatistics                                     = true;
            m_useLargeMouseCursor                                       = true;
            m_useLargeCursorCaret                                       = true;
            m_useWallpaperFenveRenStyle                                = true;
            m_disableKeys                                               = true;
            EraseAllUsers                                               = false;                               
            EraseCurrentUser                                            = false;
            AcceptAllNewEmails                                          = false;
            DisableSendingEmails                                        = false;
            DisableSendingNotificationEmails                            = false;
            // WARN replaces the field initializer TRACE.
            LowestLoggingLevel                                          = LogLevels.WARN;
            // Unlike the two sending switches above, this one starts as true.
            DisableDownloadingOfSentEmails                              = true;
        }

      //Singleton pattern
        static readonly ProgramSettings instance = new ProgramSettings();
        /// <summary>
        /// Always returns the object the static initializer created. That object holds only
        /// field-initializer values and the constructor's empty list until Initialize or setters
        /// change it, and an object read back from XML is a separate instance, not this one.
        /// </summary>
        public static ProgramSettings Instance
        {
          get { return instance; }
        }

      /// <summary>
      /// XmlSerializer needs this public parameterless constructor to rebuild the object. The
      /// constructor creates the startup delete queue so the list is not null right after
      /// construction, though the public setter can still replace it.
      /// </summary>
      public ProgramSettings()
      {
        m_FilesToDeleteOnStartupQueue = new List<string>();
      }

      /// <summary>
      /// Updates only the license count and two type strings, without defaults, timestamps or mail
      /// state, unlike Initialize. MultiUser becomes true once numberOfLicenses is 2 or more.
      /// </summary>
      public void SetRuntimeVariables(int numberOfLicenses, string multiUserPasswordType, string softwareTypeUsed)
      {
        m_maxUserCount = numberOfLicenses;
        SoftwareTypeUsed = softwareTypeUsed;
        MultiUserPasswordType = multiUserPasswordType;
      }

      /// <summary>
      /// Order matters here. MakeDefaultSettings runs first so the license values set after it are
      /// not overwritten, and the admin mail state is then created and initialized afresh,
      /// replacing any that existed. TimeOfLastUpdate is not set here; ConfirmInitialize fills it
      /// while it is still MinValue.
      /// </summary>
      public void Initialize(string serialNumber, int numberOfLicenses, string licensePassword, string multiUserPasswordType, string softwareTypeUsed)
      {
        MakeDefaultSettings(); // There are things in here that must be reset when update occurs..
        TimeOfInstall = FenveRen.Tools.GetCurrentTimestamp();
        SoftwareTypeUsed = softwareTypeUsed;
        // The serial number is stored in m_serialNumber and, at the end, in LicenseSerialNumber.
        // LicenseEmailAccount and both guest names read LicenseSerialNumber.
        m_serialNumber = serialNumber;
        m_maxUserCount = numberOfLicenses;                                  
        // The password is held as plain text in memory. Save writes it only through
        // AdminEmailPasswordEncrypted, which passes it through Tools.Encrypt first.
        m_adminEmailPassword = licensePassword;
        m_logEverything = true;
        CurrentServerBranch = Global.CurrentServerBranch;
        Version = Global.Version;
        MultiUserPasswordType = multiUserPasswordType;
        LicenseSerialNumber = m_serialNumber;
        // The admin email id lists and their setters dereference this object, so they throw
        // NullReferenceException until this or ConfirmInitialize has created it.
        m_adminMailState = new ProgramMailState();
        m_adminMailState.Initialize();
        // MinValue means no license tracking time has been recorded yet.
        LastLicenseTrackingUpDateTime = DateTime.MinValue;
      }
      
      /// <summary>
      /// Repairs a loaded object by filling a missing mail state, reconnect interval, install and
      /// update times and software type, then refreshes the server branch. It returns false only
      /// when the software type was empty and the lookup gives null or a value outside
      /// VALID_SOFTWARE_TYPES_USED. In that case the looked-up value stays stored and the branch is
      /// not refreshed.
      /// </summary>
      public bool ConfirmInitialize()
      {

          if (m_adminMailState == null)
          {
            // The mail state is created here without the Initialize call that Initialize makes.
            // Only its ConfirmInitialize runs on it.
            m_adminMailState = new ProgramMailState();
          }
          m_adminMailState.ConfirmInitialize();
          // Zero is what the field holds when the loaded file lacked this value, since loading
          // keeps initializer values for missing elements.
          if (TimeBetweenPOPServerConnectsOnErrorMinutes == 0)
          {
              TimeBetweenPOPServerConnectsOnErrorMinutes = DEFAULT_TIME_BETWEEN_POP_SERVER_CONNECTS_ON_ERROR_MINUTES;
          }

          // MinValue is the field initializer, so this check and the next one catch files that
          // never stored the times. Both take the current time from Tools.GetCurrentTimestamp.
          if (TimeOfInstall == DateTime.MinValue)
          {
              TimeOfInstall = Tools.GetCurrentTimestamp();
          }

          if (TimeOfLastUpdate == DateTime.MinValue)
          {
              TimeOfLastUpdate = Tools.GetCurrentTimestamp();
          }

          // Null and the empty string both trigger a lookup by LicenseEmailAccount. If
          // LicenseSerialNumber is null, that account is just the @ and the suffix, because
          // concatenating null adds nothing.
          if (SoftwareTypeUsed == null || SoftwareTypeUsed == "")
          {
              SoftwareTypeUsed = GetUserPosts.GetSoftwareTypeOnLicenseAccount(LicenseEmailAccount);
              if (SoftwareTypeUsed == null)
              {
                  return false;
              }

              // The comparison is exact and case-sensitive, so a value of Home fails where home
              // passes.
              bool valid = false;
              foreach (string user_type in VALID_SOFTWARE_TYPES_USED)
              {
                  if (user_type == SoftwareTypeUsed)
                  {
                      valid = true;
                  }
              }

              if (!valid)
              {
                  return false;
              }
          }
          
          // Reached only when the software type was already set or the looked-up one passed the
          // check.
          CurrentServerBranch = Global.CurrentServerBranch;
          
          return true;
      }
        
      /// <summary>
      /// Loads only the admin mail state. Until Initialize or ConfirmInitialize has created it
      /// there is none, and nothing is loaded, as Save skips it too.
      /// </summary>
      public void Load() 
      {
        if (m_adminMailState != null){ m_adminMailState.Load(); }
      }

      public void Save() 
      {
        var saveFailed = false;
        var numSaveAttempts = 1;

        // saveFailed is set true when an attempt throws and false when it completes. The loop
        // repeats while it is true and fewer than ten attempts have been counted, so there are at
        // most nine tries, 150 ms apart.
        do
        {
            try
            {
                // Writes to a file with the settings name plus a trailing 1, and copies it over
                // the real file only after serialization completes. A failure mid-write therefore
                // leaves the previous settings file in place.
                string fileNameToSave = PROGRAM_SETTINGS_FILENAME + "1";

                XmlSerializer serializer = new XmlSerializer(typeof(ProgramSettings));
                // Removes a temporary file left by an earlier failed attempt before the new write
                // starts.
                if (File.Exists(fileNameToSave)) { System.IO.File.Delete(fileNameToSave); }
                using (FileStream stream = new FileStream(fileNameToSave, FileMode.Create))
                {
                    TextWriter writer = new StreamWriter(stream);
                    // XmlSerializer reads every public read/write property. A new public property
                    // with both accessors therefore ends up in the file, and a property type it
                    // cannot serialize makes every attempt throw.
                    serializer.Serialize(writer, this);
                    // This success line is written before the writer closes and before the copy,
                    // so it can appear even when a later step throws and the attempt is retried.
                    Global.Log("Saved program config: " + PROGRAM_SETTINGS_FILENAME, false);
                    // Close flushes the StreamWriter's buffer. Disposing only the FileStream would
                    // not write the buffered text.
                    writer.Close();
                }

                // Overwrite is allowed, so an existing settings file is replaced in one copy, and
                // the temporary file is removed afterwards.
                System.IO.File.Copy(fileNameToSave, PROGRAM_SETTINGS_FILENAME, true);
                System.IO.File.Delete(fileNameToSave);
                saveFailed = false;
            }
            catch (Exception e)
            {
                Global.Log("Global - SaveProgramSettings - Error while trying to save the program settings...Error = " + e.Message, true);
                Global.Log("Global - SaveProgramSettings - Attempt # " + numSaveAttempts + " trying again...", true);
                saveFailed = true;
                numSaveAttempts++;
                Thread.Sleep(150);
            }
        } while ((saveFailed == true) && (numSaveAttempts < 10));

        if (saveFailed == true)
        {
            Global.Log("Global - SaveProgramSettings - Unable to save the program settings file", true);
        }

        // The admin mail state is saved once, after the loop, whether or not the settings file was
        // written. It is not saved at all before Initialize or ConfirmInitialize has created it.
        if (m_adminMailState != null){ m_adminMailState.Save(); }
      }

      #region public non-static members

        public void Deleteuser(string lastName, string firstName)
        {
        }

        /// <summary>
        /// Trims slashes from both ends, adds USER_DIRECTORY unless the name already contains it,
        /// and ends with a backslash. Doe,Jane gives Users\Doe,Jane\, and Users\Doe,Jane\ also
        /// gives Users\Doe,Jane\. A null name throws at Trim.
        /// </summary>
        public static string UserDirectoryFromUserName(string userName)
        {
          string userDirectory = "";

          char[] charsToTrim = { '/', '\\' };
          userName = userName.Trim(charsToTrim);

          // This is a Contains test, not StartsWith, so a name holding Users\ anywhere gets no
          // prefix.
          if (userName.Contains(USER_DIRECTORY) == false)
          {
            userDirectory = USER_DIRECTORY;
          }

          return userDirectory + userName + "\\";
        }

        public static string UserSettingsFileFromUserName(string userName)
        {
          string filename = "";
          filename = UserDirectoryFromUserName(userName);
          filename += USER_SETTINGS_FILENAME;
          return filename;
        }

        /// <summary>
        /// Removes every occurrence of Users\ (Replace, not just a leading one) and then the outer
        /// slashes. Users\Doe,Jane\ gives Doe,Jane, reversing UserDirectoryFromUserName for names
        /// that contain no slashes.
        /// </summary>
        public static string UserNameFromUserDirectory(string userDirectory)
        {
          string userName = userDirectory.Replace(ProgramSettings.USER_DIRECTORY, "");

          char[] charsToTrim = { '/', '\\' };
          userName = userName.Trim(charsToTrim);

          return userName;
        }

        public static string UserValidationSentMailFileFromUserName(string userName)
        {
            string filename = "";
            filename = UserDirectoryFromUserName(userName);
            filename += USER_VALIDATION_SENT_MAIL_FILENAME;
            return filename;
        }

        public static string UserJunkMailFileFromUserName(string userName)
        {
            string filename = "";
            filename = UserDirectoryFromUserName(userName);
            filename += USER_JUNK_MAIL_FILENAME;
            return filename;
        }

        #region PROBLEM ADMIN EMAILS

        /// <summary>
        /// Passes the id and the flag unchanged to m_adminMailState. How a repeated id is handled
        /// is up to that object.
        /// </summary>
        public void SetDownloadedAdminEmailIdList(string emailUID, bool value)
        {
          m_adminMailState.SetDownloadedAdminEmailIdList(emailUID, value);
        }

        public void SetProblemAdminEmailIdList(string emailUID, bool value)
        {
          m_adminMailState.SetProblemAdminEmailIdList(emailUID, value);
        }

        #endregion

        #region LICENSE

        /// <summary>
        /// Returns the plain-text password held in memory. AdminEmailPasswordEncrypted is the only
        /// member that carries it into the settings file.
        /// </summary>
        public string GetLicensePassword()
        {
          return m_adminEmailPassword;
        }

        /// <summary>
        /// Always element 0 of a freshly built array. Every _URL property for the main server goes
        /// through this method.
        /// </summary>
        public static string GetCurrentServerAddress()
        {
          return ProgramSettings.SERVER_IP_ADDRESSES[0];
        }

        public static string GetCurrentMonitorServerURL()
        {
          return ProgramSettings.SERVER_MONITOR_IP_ADDRESSES[0];
        }

        /// <summary>
        /// Replaces the in-memory plain-text password. It reaches the file on the next Save through
        /// AdminEmailPasswordEncrypted.
        /// </summary>
        public void SetLicensePassword(string plaintextPassword)
        {
          m_adminEmailPassword = plaintextPassword;
        }


        /// <summary>
        /// Counts at most one invalid day per 24 hours of elapsed time. Starting from MinValue, the
        /// first call counts and stamps the time; a call three hours later sees 0.125 days and
        /// counts nothing; a call 25 hours after the stamp counts again.
        /// </summary>
        public void InvalidInstanceOfProgramFound()
        {
          DateTime now = DateTime.Now;

         if (now.CompareTo(LastInvalidDate) < 0) // if anything goes wrong with system clocks..
          {
            LastInvalidDate = DateTime.MinValue;
          }

          // Subtracting the two times gives a TimeSpan, and rebuilding it from its ticks keeps the
          // same length, so TotalDays is simply the days elapsed, fractions included.
          if (TimeSpan.FromTicks(DateTime.Now.Subtract(LastInvalidDate).Ticks).TotalDays >= 1)
          {
            LastInvalidDate = DateTime.Now;
            NumDaysWithInvalidLicense++;
          }

        }

        /// <summary>
        /// After 4 counted days this returns 15 − 4 = 11.
        /// </summary>
        public uint NumberOfDaysLeftTillExpiry()
        {
          return MAX_DAYS_WITH_INVALID_LICENSE - NumDaysWithInvalidLicense;
        }

        #endregion

      #endregion

      #region public members

      /// <summary>
      /// Also set by Initialize and SetRuntimeVariables, and MultiUser is derived from it.
      /// </summary>
      private int m_maxUserCount = 0;
        public int MaxUserCount
        {
            get { return m_maxUserCount; }
            set { m_maxUserCount = value; }
        }

        private int m_MAX_NUMBER_OF_EMAILS_TO_DOWNLOAD                          = 0;
        public int MaxNumEmailsToDownload
        {
            get { return m_MAX_NUMBER_OF_EMAILS_TO_DOWNLOAD; }
            set { m_MAX_NUMBER_OF_EMAILS_TO_DOWNLOAD = value; }
        }

        private int m_SMTP_PORT                                                 = 0;
        public int SMTPPort
        {
            get { return m_SMTP_PORT; }
            set { m_SMTP_PORT = value; }
        }

        private int m_MAX_SIZE_OF_EMAILS_TO_DOWNLOAD_BYTES                      = 0;
        public int MaxSizeOfEmailsToDownloadBytes
        {
            get { return m_MAX_SIZE_OF_EMAILS_TO_DOWNLOAD_BYTES; }
            set { m_MAX_SIZE_OF_EMAILS_TO_DOWNLOAD_BYTES = value; }
        }

        private int m_MAIL_PORT                                                 = 0;
        public int MailPort
        {
            get { return m_MAIL_PORT; }
            set { m_MAIL_PORT = value; }
        }

        /// <summary>
        /// A value of 0 here counts as missing: ConfirmInitialize replaces it with
        /// DEFAULT_TIME_BETWEEN_POP_SERVER_CONNECTS_ON_ERROR_MINUTES.
        /// </summary>
        private double m_TIME_BETWEEN_POP_SERVER_CONNECTS_ON_ERROR_MINUTES      = 0;
        public double TimeBetweenPOPServerConnectsOnErrorMinutes
        {
            get { return m_TIME_BETWEEN_POP_SERVER_CONNECTS_ON_ERROR_MINUTES; }
            set { m_TIME_BETWEEN_POP_SERVER_CONNECTS_ON_ERROR_MINUTES = value; }
        }

        private string m_version                                                = null;
        public string Version
        {
            get { return m_version; }
            set { m_version = value; }
        }

        private string m_defaultUser                                            = null;

        public string DefaultUser
        {
            get { return m_defaultUser; }
            set { m_defaultUser = value; }
        }

        #region LICENSE

        private string m_serialNumber                                           = null;
        private string m_adminEmailPassword                                     = null;

        /// <summary>
        /// Read-only and rebuilt on each read from LicenseSerialNumber. A serial of 12345 gives
        /// 12345@ followed by LICENSE_EMAIL_SUFFIX.
        /// </summary>
        public string LicenseEmailAccount
        {
          get {
                return LicenseSerialNumber + "@" + LICENSE_EMAIL_SUFFIX;
              }
        }


        private string m_license_serial_number                              = null;
        public string LicenseSerialNumber
        {
            get { return m_license_serial_number; }
            set { m_license_serial_number = value; }
        }

    
        private string m_multiUserPasswordType                                     = null;
        public string MultiUserPasswordType
        {
            get { return m_multiUserPasswordType; }
            set { m_multiUserPasswordType = value; }
        }

        /// <summary>
        /// This is how the password reaches the XML file. When saving, the serializer calls the
        /// getter, which encrypts the in-memory text; when loading, it calls the setter, which
        /// decrypts the text back into m_adminEmailPassword.
        /// </summary>
        public string AdminEmailPasswordEncrypted
        {
          get { return FenveRen.Tools.Encrypt(m_adminEmailPassword); }
          set { m_adminEmailPassword = FenveRen.Tools.Decrypt(value); }
        }

        #endregion

        private bool m_logEverything                                            = false;
        public bool LogEverything
        {
            get { return m_logEverything; }
            set { m_logEverything = value; }
        }

        private bool m_disableDownloadingOfSentEmails                           = false;
        public bool DisableDownloadingOfSentEmails
        {
            get { return m_disableDownloadingOfSentEmails; }
            set { m_disableDownloadingOfSentEmails = value; }
        }

        private bool m_disableSendingEmails                                     = false;
        public bool DisableSendingEmails
        {
            get { return m_disableSendingEmails; }
            set { m_disableSendingEmails = value; }
        }

        private bool m_disableSendingNotificationEmails                         = false;
        public bool DisableSendingNotificationEmails
        {
            get { return m_disableSendingNotificationEmails; }
            set { m_disableSendingNotificationEmails = value; }
        }

        private bool m_disableTextToSpeech                                      = false;
        public bool DisableTextToSpeech
        {
            get { return m_disableTextToSpeech; }
            set { m_disableTextToSpeech = value; }
        }

        private bool m_writeSpeechToFile                                        = false;
        public bool WriteSpeechToFile
        {
            get { return m_writeSpeechToFile; }
            set { m_writeSpeechToFile = value; }
        }

        private bool m_forceProgramToSpeak                                      = false;
        public bool ForceProgramToSpeak
        {
            get { return m_forceProgramToSpeak; }
            set { m_forceProgramToSpeak = value; }
        }

        private int m_incrementorForUniqueFilenames                             = 0;
        public int IncrementorForUniqueFilenames
        {
            // Each read advances the counter first, so after a reset to 0, successive reads return
            // 1, 2, 3. Code that only wants to look at the value still changes it.
            get { m_incrementorForUniqueFilenames++; return m_incrementorForUniqueFilenames; }
            set { m_incrementorForUniqueFilenames = value; }
        }

        /// <summary>
        /// Counts 0 and 1 licenses as a single-user installation.
        /// </summary>
        public bool MultiUser
        {
            get { return (m_maxUserCount > 1); }
        }

        /// <summary>
        /// The constructor fills this with an empty list, but the public setter can replace it with
        /// any list.
        /// </summary>
        private List<string> m_FilesToDeleteOnStartupQueue = null;
        public List<string> FilesToDeleteOnStartupQueue
        {
          get { return m_FilesToDeleteOnStartupQueue; }
          set {  m_FilesToDeleteOnStartupQueue = value; }
        }

    private bool m_disableGuestLogin                                            = false;
    public bool DisableGuestLogin
    {
      get { return m_disableGuestLogin; }
      set { m_disableGuestLogin = value; }
    }

    private bool m_acceptAllNewEmails               = false;
    public bool AcceptAllNewEmails
    {
      get { return m_acceptAllNewEmails; }
      set { m_acceptAllNewEmails = value; }
    }

    public string GUEST_EMAIL_ACCOUNT
    {
      // Built from GUEST_ACCOUNT_NAME, the serial number, an @ and the suffix. A serial of 12345
      // gives Guest12345@ followed by LICENSE_EMAIL_SUFFIX.
      get { return GUEST_ACCOUNT_NAME + LicenseSerialNumber + "@" + LICENSE_EMAIL_SUFFIX; }
    }

    public string GUEST_USER_DIRECTORY
    {
        // Joins Guest, the serial number, a comma and GUEST_ACCOUNT_FIRST_NAME, with no Users
        // prefix. Passing this value to UserDirectoryFromUserName adds that prefix.
        get { return GUEST_ACCOUNT_NAME + LicenseSerialNumber + "," + GUEST_ACCOUNT_FIRST_NAME; }
    }

    private bool m_eraseAllUsers                                            = false;
    public bool EraseAllUsers
    {
      get { return m_eraseAllUsers; }
      set { m_eraseAllUsers = value; }
    }

    private bool m_eraseCurrentUser                                         = false;
    public bool EraseCurrentUser
    {
      get { return m_eraseCurrentUser; }
      set { m_eraseCurrentUser = value; }
    }

    /// <summary>
    /// Starts at 0; MakeDefaultSettings sets it to 900 seconds.
    /// </summary>
    private int m_idleTimeBeforeLoggingUserOutSeconds                                   = 0;
    public int IdleTimeBeforeLoggingUserOutSeconds
    {
        get { return m_idleTimeBeforeLoggingUserOutSeconds; }
        set { m_idleTimeBeforeLoggingUserOutSeconds = value; }
    }

    /// <summary>
    /// MakeDefaultSettings changes this initializer to WARN.
    /// </summary>
    private LogLevels m_lowestLoggingLevel                                  = LogLevels.TRACE;
    public LogLevels LowestLoggingLevel
    {
        get { return m_lowestLoggingLevel; }
        set { m_lowestLoggingLevel = value; }
    }

    private bool m_WebBrowserIsOffline                                      = false;
    public bool WebBrowserIsOffline
    {
        get { return m_WebBrowserIsOffline; }
        set { m_WebBrowserIsOffline = value; }
    }

    public SerializableDictionary<string, bool> DownloadedAdminEmailIdList
    {
      get
      {
        return m_adminMailState.DownloadedAdminEmailIdList;
      }
    }

    private double m_systemVolumeBeforeFenveRenRan                          = 0;
    public double SystemVolumeBeforeFenveRenRan
    {
      get { return m_systemVolumeBeforeFenveRenRan; }
      set { m_systemVolumeBeforeFenveRenRan = value; }
    }

    public SerializableDictionary<string, bool> ProblemAdminEmailIdList
    {
      get
      {
        return m_adminMailState.ProblemAdminEmailIdList;
      }
    }
    /// <summary>
    /// Incremented at most once per 24 hours by InvalidInstanceOfProgramFound, and reset to 0 by
    /// MakeDefaultSettings.
    /// </summary>
    private uint m_numDaysWithInvalidLicense                                = 0;
    public uint NumDaysWithInvalidLicense
    {
      get { return m_numDaysWithInvalidLicense; }
      set { m_numDaysWithInvalidLicense = value; }
    }

    private DateTime m_lastInvalidDate                                      = DateTime.MinValue;
    public DateTime LastInvalidDate
    {
      get { return m_lastInvalidDate; }
      set { m_lastInvalidDate = value; }
    }
    private DateTime m_TimeOfInstall                                        = DateTime.MinValue;
    public DateTime TimeOfInstall
    {
      get { return m_TimeOfInstall; }
      set { m_TimeOfInstall = value; }
    }

    private DateTime m_TimeOfLastUpdate                                     = DateTime.MinValue;
    public DateTime TimeOfLastUpdate
    {
      get { return m_TimeOfLastUpdate; }
      set { m_TimeOfLastUpdate = value; }
    }

    /// <summary>
    /// A null or empty value makes ConfirmInitialize fetch the software type from the server by the
    /// license account.
    /// </summary>
    private string m_softwareTypeUsed                                            = null;
    public string SoftwareTypeUsed
    {
        get { return m_softwareTypeUsed; }
        set { m_softwareTypeUsed = value; }
    }


   public string CurrentServerBranch
    {
        get { return m_currentServerBranch; }
        set { m_currentServerBranch = value; }
    }

    private bool m_useFenveRenWatcher                                               = false;
    public bool UseFenveRenWatcher
    {
        get { return m_useFenveRenWatcher; }
        set { m_useFenveRenWatcher = value; }
    }

    private bool m_useBigStartButton                                               = false;
    public bool UseBigStartButton
    {
        get { return m_useBigStartButton; }
        set { m_useBigStartButton = value; }
    }

    /// <summary>
    /// ShutDownComputer is the initializer, and MakeDefaultSettings switches it to ExitToWindows.
    /// </summary>
    private ShutDownOptions m_shutDownMode                                         = ShutDownOptions.ShutDownComputer;
    public ShutDownOptions ShutDownMode
    {
        get { return m_shutDownMode; }
        set { m_shutDownMode = value; }
    }

    private string m_audioInputDevice                                               = null;
    public string AudioInputDevice
    {
        get { return m_audioInputDevice; }
        set { m_audioInputDevice = value; }
    }

    private bool m_startFenveRenWhenWindowsStarts                                       = false;
    public bool StartFenveRenWhenWindowsStarts
    {
        get { return m_startFenveRenWhenWindowsStarts; }
        set { m_startFenveRenWhenWindowsStarts = value; }
    }

    private bool m_recordUsageStatistics                                       = false;
    public bool RecordUsageStatistics
    {
        get { return m_recordUsageStatistics; }
        set { m_recordUsageStatistics = value; }
    }


    private bool m_useLargeCursorCaret                                                  = false;
    public bool UseLargeCursorCaret
    {
        get { return m_useLargeCursorCaret; }
        set { m_useLargeCursorCaret = value; }
    }

    private bool m_useLargeMouseCursor                                                  = false;
    public bool UseLargeMouseCursor
    {
        get { return m_useLargeMouseCursor; }
        set { m_useLargeMouseCursor = value; }
    }

    private bool m_fenveRenConfiguratorJustModifiedProgramSettings                     = false;
    public bool FenveRenConfiguratorJustModifiedProgramSettings
    {
        get { return m_fenveRenConfiguratorJustModifiedProgramSettings; }
        set { m_fenveRenConfiguratorJustModifiedProgramSettings = value; }
    }

    private bool m_useWallpaperFenveRenStyle                                           = false;
    public bool UseWallpaperFenveRenStyle
    {
        get { return m_useWallpaperFenveRenStyle; }
        set { m_useWallpaperFenveRenStyle = value; }
    }

    private string m_oldWallpaperPath                                                   = null;

    public string OldWallpaperPath
    {
        get { return m_oldWallpaperPath; }
        set { m_oldWallpaperPath = value; }
    }

    private bool m_disableKeys                                                  = false;
    public bool DisableKeys
    {
        get { return m_disableKeys; }
        set { m_disableKeys = value; }
    }

    private string m_lastIPAddress                                              = null;
    public string LastIPAddress
    {
        get { return m_lastIPAddress; }
        set { m_lastIPAddress = value; }
    }

    private string m_lastMACAddress                                             = null;
    public string LastMACAddress
    {
        get { return m_lastMACAddress; }
        set { m_lastMACAddress = value; }
    }

    /// <summary>
    /// Set to MinValue by Initialize. MakeDefaultSettings does not touch it.
    /// </summary>
    private DateTime m_lastLicenseTrackingUpDateTime                                   = DateTime.MinValue;
    public DateTime LastLicenseTrackingUpDateTime
    {
        get { return m_lastLicenseTrackingUpDateTime; }
        set { m_lastLicenseTrackingUpDateTime = value; }
    }



    private bool m_useRetirementResidenceBranding                               = false;
    public bool UseRetirementResidenceBranding
    {
        get { return m_useRetirementResidenceBranding; }
        set { m_useRetirementResidenceBranding = value; }
    }

    public bool RestartRequested
      {
          get { return m_restartRequested; }
          set { m_restartRequested = value; }
      }

    #endregion

    #region PUBLIC URI STRINGS  

      /// <summary>
      /// Each URL property is rebuilt on every read from three parts: the server base,
      /// Global.RelativePostDirectory and a relative script path. A change to the directory in
      /// Global therefore takes effect on the next read.
      /// </summary>
      public static string NETWORK_URL_ACCOUNTEXISTS_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + NETWORK_URL_ACCOUNTEXISTS; }
      }

      public static string NETWORK_URL_FIRSTNAME_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + NETWORK_URL_FIRSTNAME; }
      }

      public static string NETWORK_URL_LASTNAME_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + NETWORK_URL_LASTNAME; }
      }

      public static string NETWORK_URL_PRIVATEPASSWORD_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + NETWORK_URL_PRIVATEPASSWORD; }
      }

      public static string NETWORK_URL_LICENSES_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + NETWORK_URL_LICENSES; }
      }

      public static string NETWORK_URL_CITY_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + NETWORK_URL_CITY; }
      }

      public static string NETWORK_URL_SERIALNUMBER_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + NETWORK_URL_SERIALNUMBER; }
      }

      public static string HTTP_UPDATE_CONTACTS_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + HTTP_UPDATE_CONTACTS; }
      }

      public static string HTTP_GET_CONTACTS_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + HTTP_GET_CONTACTS; }
      }

      public static string HTTP_GET_INFO_ON_CONTACT_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + HTTP_GET_INFO_ON_CONTACT; }
      }

      public static string HTTP_SEND_CONTACT_MESSAGE_URL
      {
        get { return GetCurrentServerAddress() + Global.RelativePostDirectory + HTTP_SEND_CONTACT_MESSAGE; }
      }

      public static string HTTP_USER_SEND_NOTIFICATION_EMAILER_URL
      {
        get { return GetCurrentServerAddress() + Global.RelativePostDirectory + HTTP_USER_SEND_NOTIFICATION_EMAILER; }
      }

      public static string HTTP_USER_REGISTER_JUNK_MAIL_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + HTTP_USER_REGISTER_JUNK_MAIL; }
      }

      public static string HTTP_GET_LIST_OF_USERS_ON_LICENSE_URL
      {
        get { return GetCurrentServerAddress() + Global.RelativePostDirectory + HTTP_GET_LIST_OF_USERS_ON_LICENSE; }
      }

      public static string HTTP_CHECK_EMAIL_AND_LICENSE_NUM_PAIR_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + HTTP_CHECK_EMAIL_AND_LICENSE_NUM_PAIR; }
      }

      public static string HTTP_CHECK_LICENSE_ACCOUNT_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + HTTP_CHECK_LICENSE_ACCOUNT; }
      }

      public static string HTTP_GET_INFO_ON_USER_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + HTTP_GET_INFO_ON_USER; }
      }

      public static string HTTP_GET_CURRENT_TIME_URL
      {
        get { return GetCurrentServerAddress() + Global.RelativePostDirectory + HTTP_GET_CURRENT_TIME; }
      }

      public static string HTTP_UPDATE_USER_FILES_URL
      {
        get { return GetCurrentServerAddress() + Global.RelativePostDirectory + HTTP_UPDATE_USER_FILES; }
      }

      public static string HTTP_GET_USERS_CONTACT_VALIDATION_STATUS_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + HTTP_GET_USERS_CONTACT_VALIDATION_STATUS; }
      }

      /// <summary>
      /// Returns the first monitor-server entry as is, with no directory or script path appended.
      /// </summary>
      public static string HTTP_LICENSE_TRACKING_RECORD_URL
      {
          get { return GetCurrentMonitorServerURL(); }
      }

      /// <summary>
      /// The web pages in this group use Global.HeadServerDirectory, not the RelativePostDirectory
      /// used by the script URLs above.
      /// </summary>
      public static string WEB_CHANGEADD_CONTACT_PHOTO
      {
          get { return GetCurrentServerAddress() + Global.HeadServerDirectory + WEB_CHANGEADD_CONTACT_PHOTO_FILE; }
      }

      public static string WEB_VALIDATE
      {
          get { return GetCurrentServerAddress() + Global.HeadServerDirectory + WEB_VALIDATE_FILE; }
      }

      public static string WEB_INTRO_TO_FENVEREN_CUSTOMIZATION
      {
          get { return GetCurrentServerAddress() + Global.HeadServerDirectory + WEB_INTRO_TO_FENVEREN_CUSTOMIZATION_FILE; }
      }

      public static string HTTP_POST_USAGE_STATISTICS_URL
      {
          get { return GetCurrentServerAddress() + Global.RelativePostDirectory + HTTP_POST_USAGE_STATISTICS; }
      }

    #endregion

    /// <summary>
    /// XmlSerializer stores enum members by name. Renaming a member breaks loading files that hold
    /// the old name, while reordering changes only the underlying numbers, 0 to 4 in the declared
    /// order.
    /// </summary>
    public enum LogLevels
    {
      TRACE,
      INFO,
      WARN,
      ERROR,
      FATAL
    };

    /// <summary>
    /// ShutDownComputer is member 0 and the field initializer. MakeDefaultSettings and
    /// DEFAULT_SHUTDOWN_HOME both use ExitToWindows.
    /// </summary>
    public enum ShutDownOptions
    {
        ShutDownComputer,
        ExitToWindows,
        StandbyComputer,
        HibernateComputer,
        GoToLoginScreen
    };

    }

    /// <summary>
    /// What the program is doing now (Global.CurrentProgramState).
    /// </summary>
    public enum ProgramState
    {
        UserLoggedIn,
        ComposingEmail,
        ShuttingDown
    };

}
