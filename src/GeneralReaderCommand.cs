/*
 * Bundles one reader request as a command kind plus a settings value whose fields cover every
 * kind. The code does not tie fields to kinds, so callers fill in only what a request needs and
 * leave the rest at their zero or null defaults. The single constructor stores both arguments.
 */
namespace TelroLia
{
    public class GeneralReaderCommand
    {
        /// <summary>
        /// The configuration initializer never survives construction, because the only constructor
        /// assigns type.
        /// </summary>
        public commandtype type = commandtype.configuration;

        public CmdSettings settings;

        public GeneralReaderCommand(commandtype type, CmdSettings settings)
        {
            this.type = type;
            // CmdSettings is a struct, so this stores a copy. Later changes to the caller's
            // variable do not reach this command, but strings and PacketOutBufPtr still refer to
            // the same data.
            this.settings = settings;
        }

        public struct CmdSettings
        {
            public string keyConfig;

            public string displayString;

            public int beepCnt;

            public int keyEntry_type;

            public int keyEntry_echo;

            public int keyEntry_noCursor;

            public int keyEntry_securePrompt;

            public int keyEntry_securePromptID;

            public int keyEntry_spMin;

            public int keyEntry_spMax;

            public string PANforPIN;

            public int printJob;

            public string printBuffer;

            public int read_or_clear;

            public string CashOutBuf;

            /// <summary>
            /// Reading or writing this field needs an unsafe context. In a default struct it is
            /// null.
            /// </summary>
            public unsafe char* PacketOutBufPtr;

            public string PacketOutBuf;

            public int PacketOutBufCnt;

            public int PLM_section;

            public char PLM_msgType;

            public int PLM_msgNum;

            public string PLM_message;

            public int PLM_byteCnt;

            public int softkeyaction;

            public int softkeyID;

            public string softkeyString;

            public bool enableBarcodeReader;

            public string CAPDU;

            public string PINBlock;

            public string EMVTags;

            public bool ChipCardEnable;

            public ConexxusChannel.EMVApplicationData EmvAppData;
        }

        public enum commandtype
        {
            /// <summary>
            /// Later members count up from zero, so keyentrytype is 1 and sendemvdata is 26.
            /// Inserting or reordering members shifts every value after that point.
            /// </summary>
            configuration = 0,
            keyentrytype,
            displaydata,
            printoutput,
            beepercontrol,
            preloaddisplaymessage,
            queuecountquery,
            keyqueue,
            cashinqueue,
            cashoutqueue,
            packetqueueinput,
            packetqueueoutput,
            cleartopcardqueue,
            cleartopkeyqueue,
            cleartopcashinqueue,
            clearpacketentry,
            softkeydata,
            barcodecontrol,
            emv_continuetransaction,
            emv_completetransaction,
            apdurequest,
            validatepinblock,
            chipcardcommand,
            setemvappdata,
            setemvpublickey,
            pinprompt,
            sendemvdata
        }
    }
}
