/*
 * Supplies C-style helpers: a polling timer held in a caller-owned struct, routines for strings
 * stored in zero-terminated char arrays, a blocking delay, status and section codes, and a lookup
 * from serial port name to handle. The timer functions take the struct by ref. The set functions
 * record a start time and mark the timer ticking. passive_timer_has_expired compares elapsed time
 * against the span and latches the expired state. The string routines treat the first zero char as
 * the end of the text, which strlen finds. GetCOMHandle picks a Linux or Windows name list from
 * Program.
 */
using System;
using System.Threading;

namespace TelroLia
{
    class PIEUtilities
    {
        public enum timer_state
        {
            PT_INACTIVE = 0,
            PT_TICKING = 1,
            PT_EXPIRED = 2
        };

        /// <summary>
        /// Callers own this struct and pass it by ref, so no timer state is shared between
        /// instances; anchor is the start time in milliseconds, and ms_until_expired is the span
        /// measured from it.
        /// </summary>
        public struct PassiveTimer_t
        {
            public long anchor;
            public uint ms_until_expired;
            public timer_state state;
        };

        public const int
            //Operation returns
            OPERATION_SUCCESS = 0x0,
            SYSTEM_INVALID_FUNC = 0x1,
            SYSTEM_INVALID_DATA = 0x2,
            SYSTEM_RESOURCE_NOT_AVAILABLE = 0x4,

            //Serial port returns
            SYSTEM_SERIAL_CHECK_DIGIT_ERROR = 0x1F5,
            SYSTEM_SERIAL_INVALID_DATA_ERROR = 0x1F6,
            SYSTEM_SERIAL_COM_ERROR = 0x1F8,
            SYSTEM_NO_IO_DATA = -0x001,

            //Interface functions
            MIN_RF_DISPATCH_SECTION = 1000,
            SECTION_VERSION = 1000,
            SECTION_ID = 1001,
            SECTION_DIAGNOSTICS = 1002,
            SECTION_SELF_DIAGNOSTICS = 1003,
            SECTION_START = 1004,
            SECTION_CONTINUE = 1005,
            SECTION_CONFIGURATION = 1006,
            SECTION_SAVE_DATA = 1007,
            SECTION_DEVICE_INFO = 1008;

        public static void passive_timer_initialize_inactive(ref PassiveTimer_t timer)
        {
            timer.ms_until_expired = 0;
            timer.anchor = 0;
            timer.state = timer_state.PT_INACTIVE;
        }

        public static void passive_timer_set_ms(ref PassiveTimer_t timer, uint ms)
        {
            timer.ms_until_expired = ms;
            // The anchor is local clock ticks converted to whole milliseconds, and
            // passive_timer_has_expired measures elapsed time against it the same way.
            timer.anchor = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            timer.state = timer_state.PT_TICKING;
        }

        public static void passive_timer_set_seconds(ref PassiveTimer_t timer, uint seconds)
        {
            // Seconds are scaled to milliseconds in uint arithmetic, e.g. 3 becomes 3000.
            passive_timer_set_ms(ref timer, seconds * 1000);
        }

        /// <summary>
        /// Returns 1 when the timer has expired or is not ticking, so an inactive timer counts as
        /// expired, and 0 while time remains. E.g. set for 500 ms at anchor 1000: a check at 1300
        /// sees 300 elapsed and returns 0; a check at 1600 sees 600, latches PT_EXPIRED and returns
        /// 1, and later calls return 1 without reading the clock.
        /// </summary>
        public static int passive_timer_has_expired(ref PassiveTimer_t timer)
        {
            int rtn = 1;

            if (timer.state == timer_state.PT_TICKING)
            {
                uint now_ms = (uint)((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - timer.anchor);
                if (now_ms >= timer.ms_until_expired)
                {
                    timer.state = timer_state.PT_EXPIRED;
                }
                else
                    rtn = 0;
            }
            return rtn;
        }

        /// <summary>
        /// Blocks the calling thread for twice the requested number of milliseconds.
        /// </summary>
        public static void DoDelay(int ms)
        {
            System.Threading.Thread.Sleep(ms * 2);
        }

        /// <summary>
        /// Returns the index of the first zero char, or the full length when there is none; e.g.
        /// {'A','B','\0','C'} gives 2.
        /// </summary>
        public static int strlen(char[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] == 0)
                    return i;
            }
            return arr.Length;
        }
        public static int strlen(byte[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] == 0)
                    return i;
            }
            return arr.Length;
        }
        /// <summary>
        /// Appends arr2, up to its first zero, at arr1's current terminator and stops when arr1 is
        /// full; the terminator is written only if a slot remains. E.g. arr1 of length 5 holding
        /// "AB" plus arr2 "CDE" fills all five slots and leaves no terminator.
        /// </summary>
        public static void strcat(ref char[] arr1, char[] arr2)
        {
            int Arr1Len = arr1.Length;   // Get max length
            int Arr2Len = arr2.Length;

            int arr1_pos = strlen(arr1);

            for (int i = 0; i < strlen(arr2); i++)
            {
                char tempchar = arr2[i];

                if (arr1_pos < Arr1Len)
                {
                    arr1[arr1_pos++] = tempchar;
                }
                else
                {
                    break;
                }
            }
            if (arr1_pos < Arr1Len)     // terminate string if room...
                arr1[arr1_pos] = '\0';
        }
        public static void strcat(ref char[] arr1, string str)
        {
            int Arr1Len = arr1.Length;   // Get max length

            int arr1_pos = strlen(arr1);

            for (int i = 0; i < str.Length; i++)
            {
                char tempchar = str[i];

                if (arr1_pos < Arr1Len)
                {
                    arr1[arr1_pos++] = tempchar;
                }
                else
                {
                    break;
                }
            }
            if (arr1_pos < Arr1Len)     // terminate string if room...
                arr1[arr1_pos] = '\0';
        }
        /// <summary>
        /// Copies arr2, up to its terminator, into the start of arr1 and writes a terminator after
        /// each char while room remains. E.g. arr1 of length 3 and "ABCD" leaves "ABC" with no
        /// terminator, and the fourth char is dropped.
        /// </summary>
        public static void sprintf(ref char[] arr1, char[] arr2)
        {
            int Arr1Len = arr1.Length;   // Get max length
            int Arr2Len = strlen(arr2);

            // An empty source writes a terminator at index 0, so arr1 needs at least one element.
            if (strlen(arr2) == 0)         // no string to copy, get out and return just empty string.
            {
                arr1[0] = '\0';
                return;
            }

            for (int i = 0; i < Arr2Len; i++)
            {
                if (i < Arr1Len)
                {
                    arr1[i] = arr2[i];
                    if (i < (Arr1Len - 1))
                        arr1[i + 1] = '\0';
                }
                else
                    return;
            }
        }
        /// <summary>
        /// Works like the char-array copy but uses the string's full Length, so embedded zero chars
        /// are copied too.
        /// </summary>
        public static void sprintf(ref char[] arr1, string str)
        {
            int Arr1Len = arr1.Length;   // Get max length
            int strLen = str.Length;

            if (str.Length == 0)         // no string to copy, get out and return just empty string.
            {
                arr1[0] = '\0';
                return;
            }

            for (int i = 0; i < strLen; i++)
            {
                if (i < Arr1Len)
                {
                    arr1[i] = str[i];
                    if (i < (Arr1Len - 1))
                        arr1[i + 1] = '\0';
                }
                else
                    return;
            }
        }
        /// <summary>
        /// Delegates to sprintf and so shares its truncation and termination rules.
        /// </summary>
        public static void strcpy(ref char[] arr1, char[] arr2)
        {
            sprintf(ref arr1, arr2);
        }
        public static void strcpy(ref char[] arr1, string str)
        {
            sprintf(ref arr1, str);
        }

        /// <summary>
        /// Returns a 1-based handle: the position of comName in the platform's valid-name list,
        /// compared case-insensitively, or -1 when no entry matches; e.g. a match on the third
        /// entry returns 3.
        /// </summary>
        public static int GetCOMHandle(string comName)
        {
            // Linux and Windows use separate name lists, so the same handle number can refer to a
            // different port name on each.
            if (Program.IsLinux())
            {
                for (int i = 0; i < Program.Linux_ValidComNames.Length; i++)
                {
                    if (comName.ToUpper() == Program.Linux_ValidComNames[i].ToUpper())
                        return i + 1;
                }
            }
            else
            {
                for (int i = 0; i < Program.Win_ValidComNames.Length; i++)
                {
                    if (comName.ToUpper() == Program.Win_ValidComNames[i].ToUpper())
                        return i + 1;
                }
            }

            return -1;
        }

    }
}
