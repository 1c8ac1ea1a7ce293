/*
 * Defines a flat set of UInt16 constants used as numeric codes, grouped by comments into music
 * stream operations, auto-sent status and time items, maps, program numbers, lists, phone books
 * and routing. Many items come as a pair named _1 and _2, where the second value is 0 or 65535.
 * Other items have a single value. Because the members are const, their values are compiled into
 * any code that uses them.
 */
using System;
namespace COMM500
{
    public class TCOMM500
    {
        // MUSIC
        public const UInt16 MUSIC_RESET_STREAMS_1 = 4224;
        public const UInt16 MUSIC_RESET_STREAMS_2 = 0;
        public const UInt16 MUSIC_GET_STATUS_1 = 4226;
        public const UInt16 MUSIC_GET_STATUS_2 = 0;
        public const UInt16 MUSIC_GET_INFO_1 = 4225;
        public const UInt16 MUSIC_GET_INFO_2 = 0;
        /// <summary>
        /// These three codes run consecutively from 4744 to 4746 and are separate from the
        /// 4224–4226 group.
        /// </summary>
        public const UInt16 MUSIC_WR_BLOCK = 4744;
        public const UInt16 MUSIC_CLOSE_STREAM = 4745;
        public const UInt16 MUSIC_DELETE_FRAGMENT = 4746;
        /// <summary>
        /// This is a length, not a code.
        /// </summary>
        public const UInt16 MUSIC_FRAGMENT_LENGTH = 256; // len of Field Of Data
                                                         // END of Music

        public const UInt16 ERROR_RECEPIENT = 57860;

        public const UInt16 STATUS_1 = 61440;
        /// <summary>
        /// 65535 is UInt16.MaxValue, and all three auto-send pairs share it as their second value.
        /// </summary>
        public const UInt16 STATUS_2 = 65535;	// auto send from SU to SU
        public const UInt16 ATS_STRUCTURE_1 = 61442;
        public const UInt16 ATS_STRUCTURE_2 = 65535;	// auto send from SU to SU
        public const UInt16 ATS_TIME_1 = 61441;
        public const UInt16 ATS_TIME_2 = 65535;	// auto send from SU to SU
        public const UInt16 ERR_DUMP_1 = 61955;

        public const UInt16 TIME_SETS_1 = 2;
        public const UInt16 TIME_SETS_2 = 0;
        public const UInt16 FLASH = 3;	// rec only

        public const UInt16 DF_MAP_1 = 4;
        public const UInt16 DF_MAP_2 = 0;
        public const UInt16 DF_SETS = 276;

        public const UInt16 GGS_MAP_1 = 5;
        public const UInt16 GGS_MAP_2 = 0;

        public const UInt16 PRG_NUM_1 = 6;
        public const UInt16 PRG_NUM_2 = 0;

        public const UInt16 PRG_NUM_EXT_DIR_1 = 7;
        public const UInt16 PRG_NUM_EXT_DIR_2 = 0;

        public const UInt16 ALL_SYS_1 = 8;
        public const UInt16 ALL_SYS_2 = 0;

        /// <summary>
        /// In each case where a comment gives a file number, it equals the constant's value; for
        /// example, AL is 274.
        /// </summary>
        public const UInt16 AL = 274;	// file 274
        public const UInt16 GROUP_AL = 528;	// file 528
        public const UInt16 SL = 275;	// file 275
        public const UInt16 GLOB_PH_BOOK = 537;	// file 537
        public const UInt16 GROUP_PH_BOOKS = 536;	// file 536
        public const UInt16 REDIRECT = 10;	// rec only
        public const UInt16 NAMES = 1039;	// file 1039
        public const UInt16 DIRECTIONS_TABLE = 534;
        public const UInt16 SL_LISTS = 538;
        public const UInt16 SL_GROUP = 529;

        public const UInt16 CALENDAR = 11;	// rec only
        public const UInt16 TIME_ZONES = 12;	// rec only

        public const UInt16 STA_KEYS = 283;	// specific responses (star request, star propose)

        /// <summary>
        /// These three codes are consecutive, from 545 to 547.
        /// </summary>
        public const UInt16 W_LISTS = 545;
        public const UInt16 B_LISTS = 546;

        public const UInt16 ROUTER = 547;
    }
}
