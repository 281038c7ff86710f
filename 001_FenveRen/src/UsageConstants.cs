/*
 * Holds the string tags used to label usage events, grouped by program area. Each tag's name marks
 * it as a MAJOR action or a MINOR qualifier, and a START/STOP state goes with them. Only
 * GamesUsage contains logic: it maps a launched game's path to that game's major tag.
 */
using System;

namespace FenveRen
{
    public class UsageConstants
    {
        // the majors will never change, but the minors can be changed.
        // only start and stop actions are majors!!!!!
        public enum STATE { START, STOP };
        /// <summary>
        /// Unlike the tags in the nested classes, these minors are not tied to one area and sit
        /// beside the START/STOP state.
        /// </summary>
        public const String MINOR_USE = "Using";
        public const String MINOR_USE_INCREMENTER = "Incrementor"; 

        /// <summary>
        /// Both return qualifiers sit at the top level, so any area can use them.
        /// </summary>
        public const String MINOR_RETURN_TO_EMAIL = "ReturnToEmail";
        public const String MINOR_RETURN_TO_HOME = "ReturnToHome";
    
        // Email Usage
        public class EmailUsage
        {
            /// <summary>
            /// The recorded values are the string literals. Changing a literal changes the tag that
            /// callers emit, while renaming a constant does not.
            /// </summary>
            public const string MAJOR_SIMPLE_READER = "SimpleReader";
            public const string MAJOR_ADVANCED_READER = "AdvancedReader";
            public const string MAJOR_WRITE_EMAIL = "WriteEmail";
            /// <summary>
            /// These two are minors even though they sit among majors; the prefix, not the position
            /// in the list, marks the kind.
            /// </summary>
            public const string MINOR_CONTACT_SCROLL_UP = "ContactScrollUp";
            public const string MINOR_CONTACT_SCROLL_DOWN = "ContactScrollDown";
            public const string MAJOR_ADD_NEW_CONTACT = "AddNewContact";
            public const string MINOR_FROM_EMAIL = "FromEmail";
            public const string MINOR_FOMR_UI = "FromUI";
            public const string MAJOR_DELETE_CONTACT = "DeleteContact";
            public const string MAJOR_WROTE_CONTACT_TEXT = "WroteContactText";
            public const string MAJOR_WROTE_CONTACT_VOICE = "WroteContactVoiceMail";
            public const string MAJOR_VOICEMAIL_RE_RECORD = "ReRecordingVoicemail";
            public const string MAJOR_TEXT_TO_SPEECH = "TextToSpeech";
            public const string MAJOR_DELETE_EMAIL = "DeleteEmail";
            public const string MAJOR_HIT_REPLY = "ReplyToEmail";
            public const string MINOR_FROM_SIMPLE_VIEW = "FromSimpleView";
            public const string MINOR_FROM_ADVANCED_VIEW = "FromAdvancedView";
            public const string MINOR_REPLY_FROM_TEXT = "FromEmbeddedText";
            
            public const string MAJOR_NEXT_EMAIL = "NextEmail";

            public const string MAJOR_NEXT_PAGE = "NextPage";
            public const string MAJOR_PREV_PAGE = "PreviousPage";
        }

        // Photo Usage
        public class PhotosUsage
        {
            public const string MAJOR_DELETE_PHOTO = "DeletePhoto";
            public const string MAJOR_BROWSING_PHOTOS = "BrowsePhotos";
            public const string MAJOR_UP_BUTTON = "UpButton";
            public const string MAJOR_DOWN_BUTTON = "DownButton";
            public const string MAJOR_PAGE_UP = "PageUpButton";
            public const string MAJOR_PAGE_DOWN = "PageDownButton";
            public const string MAJOR_EXIT_PHOTOS = "ExitPhotos";
        }

        /// <summary>
        /// Unlike its sibling classes this one is static, so it can't be instantiated; it also
        /// holds the only method here.
        /// </summary>
        public static class GamesUsage
        {
            public const string MINOR_REDEAL = "Redeal";
            public const string MINOR_WON = "Won";
            public const string MINOR_MULTIPLAYER = "MultiPlayer";

            /// <summary>
            /// Its literal is Solitare, which differs from the constant's name, so compare against
            /// the constant rather than typing the string.
            /// </summary>
            public const string MAJOR_SOLITAIRE = "Solitare";
            public const string MAJOR_CONCENTRATION = "Concentration";
            public const string MAJOR_SIMON_SAYS = "SimonSays";
            public const string MAJOR_TIC_TAC_TOE = "TicTacToe";
            public const string MAJOR_CONNECT4 = "Connect4";
            public const string MAJOR_YOUNAMEIT = "YouNameIt";

            // return true if we found something we can translate to a major usage constant
            public static Boolean ConvertURLToGameUsageConstant(String navigateURL, ref String majorUsageTerm)
            {
                // The checks are ordinal, case-sensitive substring tests run from top to bottom,
                // so the first matching path wins. For example,
                // D:\App\Binaries\Games\Memory\Memory.html sets MAJOR_CONCENTRATION. The paths are
                // written with backslashes, so a string using forward slashes matches none of
                // them, and a null navigateURL throws.
                if (navigateURL.Contains("Binaries\\Games\\XsAndOs_Standalone\\XsAndOs-Standalone.jar")) majorUsageTerm = MAJOR_TIC_TAC_TOE;
                else if (navigateURL.Contains("Binaries\\Games\\Solitaire_Standalone\\Solitaire-Standalone.jar")) majorUsageTerm = MAJOR_SOLITAIRE;
                else if (navigateURL.Contains("Binaries\\Games\\SimonSays_Improved\\SimonSays.html")) majorUsageTerm = MAJOR_SIMON_SAYS;
                else if (navigateURL.Contains("Binaries\\Games\\LineUp4_Standalone\\LineUp4-Standalone.jar")) majorUsageTerm = MAJOR_CONNECT4;
                else if (navigateURL.Contains("Binaries\\Games\\Memory\\Memory.html")) majorUsageTerm = MAJOR_CONCENTRATION;
                else if (navigateURL.Contains("Binaries\\Games\\YouNameIt_Standalone\\YouNameIt-Standalone.jar")) majorUsageTerm = MAJOR_YOUNAMEIT;

                else return false;

                // Reached only after a match has assigned majorUsageTerm; when nothing matches,
                // the method returns false earlier and leaves the ref argument as the caller
                // passed it.
                return true;
            }

        }

        // Internet Usage
        public class InternetUsage
        {
            /// <summary>
            /// Every tag in this class is a major; unlike EmailUsage and GamesUsage, it defines no
            /// minors of its own.
            /// </summary>
            public const string MAJOR_HOMEPAGE_BOOKMARK_CLICKED = "HomepageBookmarkClicked";
            public const string MAJOR_BOOKMARKS_BOOKMARK_CLICKED = "BookmarksBookmarkClicked";
            public const string MAJOR_BOOKMARK_SAVED = "BookmarkSaved";
            public const string MAJOR_BROWSING_INTERNET = "BrowsingWeb";
            public const string MAJOR_SEARCH_TERM = "SearchTerm";
            public const string MAJOR_SEARCH_URL = "SearchURL";
             public const string MAJOR_EXIT_INTERNET = "ExitInternet";
             public const string MAJOR_NAVIGATING_TO = "NavigatingTo";
             public const string MAJOR_BACK_BUTTON = "BackButtonPressed";

             public const string MAJOR_FONT_SIZE_UP = "FontSizeUp";
            public const string MAJOR_FONT_SIZE_DOWN = "FontSizeDown";

        }
        // try to make the major names descriptive above, and the secondary names just a way for us 
        // to differenciate how they were reached
        public class GeneralUsage
        {
            /// <summary>
            /// All three general tags are majors; like InternetUsage, this class defines no minors.
            /// </summary>
            public const string MAJOR_SCREENSAVER = "ScreenSaver";
            public const string MAJOR_SHUT_DOWN = "ShutDown";
            public const string MAJOR_AUTOMATIC_LOGOUT_TRIGGER = "AutoLogoutTriggered";
        }

    }
}
