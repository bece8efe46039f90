/*
 * Defines the shared vocabulary for talking to a car wash controller. It holds integer codes for
 * wash models, interface states, command requests and error results, bit flags for customer,
 * device and wash status, string keys and labels, and serial line settings, along with value-type
 * records that carry one request and its data. The codes are built as offsets from base values:
 * models from 200, commands from 400 and interface calls from 500, so each family keeps its own
 * numeric range. CarWashDataStruct nests the other structs. Its (int) constructor and the nested
 * ones allocate every fixed-size array, and the static Copy methods copy element by element into
 * the destination's existing arrays rather than sharing them.
 */
using System;

namespace TelroLia
{
           /// <summary>
           /// Holds only constants and nested struct types with no instance state, so callers reach
           /// members through the class name, for example GeneralCarwashCommand.CW_GET_CODE.
           /// </summary>
           public class GeneralCarwashCommand
   {
       /// <summary>
       /// Fixed length of CarWashRequestCodeStruct.OptionList and CarWashConfigStruct.ItemInfo; the
       /// Copy methods loop over all of these slots whatever OptionCount or ProgramCount hold.
       /// </summary>
       public const int MAX_FEATURES = 12;
       /// <summary>
       /// Length of CarWashDataStruct.ReportData; CarWashDataStruct.Copy copies all 5000 chars
       /// every time.
       /// </summary>
       public const int REPORT_BUFFER_SIZE = 5000;

       public const int MAX_CAR_WASH_MODELS = 10;
       public const string szNoCWModel = "NONE";
       /// <summary>
       /// Model identifiers are this base plus an index, so CW_MODEL_NONE is 200 and EXACT_CARWASH
       /// is 206.
       /// </summary>
       public const int CAR_WASH_DEVICE_BASE = 200;
       public const int CW_MODEL_NONE = (CAR_WASH_DEVICE_BASE + 0);
       public const int UNITEC_POS4000 = (CAR_WASH_DEVICE_BASE + 1);
       public const int UNITEC_E3000 = (CAR_WASH_DEVICE_BASE + 2);
       public const int UNITEC_E4000 = (CAR_WASH_DEVICE_BASE + 3);
       public const int UNITEC_ENTERLINK = (CAR_WASH_DEVICE_BASE + 4);
       public const int RYKO_CARWASH = (CAR_WASH_DEVICE_BASE + 5);
       public const int EXACT_CARWASH = (CAR_WASH_DEVICE_BASE + 6);

       public const int CW_RESPONSE_TIME_OUT = 50;
       /// <summary>
       /// Interface request codes start at 500, so they stay clear of the command codes from 400
       /// and the model codes from 200.
       /// </summary>
       public const int CW_INTERFACE_BASE = 500;
       public const int CW_GET_IO_STATUS = CW_INTERFACE_BASE + 0;
       public const int CW_START_COMMAND = CW_INTERFACE_BASE + 1;
       public const int CW_RETURN_DATA = CW_INTERFACE_BASE + 2;

       /// <summary>
       /// Sequential interface states (0, 1, 2), not bit flags, so compare them for equality rather
       /// than masking.
       /// </summary>
       public const int CW_IO_IDLE = 0;
       public const int CW_IO_BUSY = 1;
       public const int CW_IO_DATA_READY = 2;

       /// <summary>
       /// Distinct powers of two, so several conditions can be OR-ed into one value and each tested
       /// with a bitwise AND; for example 1 | 64 = 65 carries both CW_KEY_PRESSED and
       /// CW_TRANSACTION_READY.
       /// </summary>
       public const int CW_KEY_PRESSED = 1;
       public const int CW_NUMERIC_DATA_READY = 2;
       public const int CW_VALID_RFID = 4;
       public const int CW_VALID_CARD = 8;
       public const int CW_CARD_RETRY_REACHED = 16;
       public const int CW_CARD_READER_ERROR = 32;
       public const int CW_TRANSACTION_READY = 64;
       public const int CW_TRANSACTION_CANCEL = 128;

       /// <summary>
       /// A separate flag group that reuses the values 1 to 16, so a value only means something
       /// next to the group it was built from.
       /// </summary>
       public const int CW_PRINTER_ERROR = 1;
       public const int CW_PRINTER_PAPER_LOW = 2;
       public const int CW_BILL_ACCEPTER_ERROR = 4;
       public const int CW_COIN_ACCEPTER_ERROR = 8;
       public const int CW_COIN_DISPENSER_ERROR = 16;

       /// <summary>
       /// Another flag group starting again at 1; CW_WASH_OUT_OF_SERVICE (2) is the WashStatus a
       /// CarWashDataStruct built with its (int) constructor starts with.
       /// </summary>
       public const int CW_SYSTEM_ERROR = 1;
       public const int CW_WASH_OUT_OF_SERVICE = 2;
       public const int CW_WASH_CHEMICAL_LOW = 4;
       public const int CW_WASH_CHEMICAL_OUT = 8;
       public const int CW_WASH_POSITION_ERROR = 16;
       public const int CW_WASH_CONTROLLER_ERROR = 32;
       public const int CW_WASH_ARMED = 64;

       public const int CW_COMMAND_READY = 1;

       public const int CW_COMMAND_BASE = 400;
       /// <summary>
       /// CW_GET_STATUS, CW_PROCESS_COMMANDS and CW_RETURN_STATUS all equal 400, while
       /// CW_PROCESS_COMMAND is 401, so a switch on a command value cannot list two of the 400
       /// names as separate cases.
       /// </summary>
       public const int CW_GET_STATUS = CW_COMMAND_BASE + 0;
       public const int CW_PROCESS_COMMAND = CW_COMMAND_BASE + 1;
       public const int CW_PROCESS_COMMANDS = CW_COMMAND_BASE + 0;
       public const int CW_RETURN_STATUS = CW_COMMAND_BASE + 0;

       /// <summary>
       /// Wash code, input data, price, report and version commands sit at fixed offsets in the 400
       /// range, for example CW_GET_CODE = 400 + 10 = 410.
       /// </summary>
       public const int CW_GET_CODE = CW_COMMAND_BASE + 10;
       public const int CW_CANCEL_CODE = CW_COMMAND_BASE + 11;
       public const int CW_GET_CODE_STAUS = CW_COMMAND_BASE + 12;
       public const int CW_GET_KEY_DATA = CW_COMMAND_BASE + 20;
       public const int CW_GET_CARD_DATA = CW_COMMAND_BASE + 21;
       public const int CW_GET_RFID_DATA = CW_COMMAND_BASE + 22;
       public const int CW_GET_TRANS_DATA = CW_COMMAND_BASE + 23;
       public const int CW_GET_PRICE_DATA = CW_COMMAND_BASE + 24;
       public const int CW_SET_PRICE_DATA = CW_COMMAND_BASE + 25;
       public const int CW_GET_REPORT_DATA = CW_COMMAND_BASE + 50;
       public const int CW_BRAND_VERSION = CW_COMMAND_BASE + 90;

       /// <summary>
       /// Labels and key names are const, so their values are copied into calling code at compile
       /// time and a change needs every assembly that uses them rebuilt.
       /// </summary>
       public const string szCarWashMsg = "Car Wash Data";
       public const string szCarWashLabel = "Car Wash";
       public const string szCarWashCode = "CarWashCode";
       public const string szCodeValue = "CodeValue";
       public const string szRequestCarWashCode = "RequestCarWashCode";
       public const string szCancelCarWashCode = "CancelCarWashCode";
       public const string szCarWashCodeStatus = "CarWashCodeStatus";
       public const string szReturnKeyData = "ReturnKeyData";
       public const string szReturnCardData = "ReturnCardData";
       public const string szReturnRFIDData = "ReturnRFIDData";
       public const string szReturnTransData = "ReturnTransactionData";
       public const string szSetPriceData = "SetPriceData";
       public const string szReturnPriceData = "ReturnPriceData";
       public const string szReturnReportData = "ReturnReportData";

       public const string szPriceLevel = "PriceLevel";
       public const string szProgramNumber = "ProgramNumber";
       public const string szProgramCount = "ProgramCount";
       public const string szOptionCount = "OptionCount";
       public const string szOptionNumber = "OptionNumber";
       public const string szWashCodeStatus = "Wash Code Status";
       public const string szItemName = "ItemName";
       public const string szFullPrice = "FullPrice";
       public const string szDiscount1Price = "Discount1Price";
       public const string szDiscount2Price = "Discount2Price";
       public const string szRYKO = "RYKO";
       public const string szUNITEC_POS4000 = "UniTec POS 4000";
       public const string szUNITEC_E3000 = "UniTec E3000";
       public const string szUNITEC_E4000 = "UniTec E4000";
       public const string szUNITEC_ENTERLINK = "UniTec Enterlink";

       // Unitec interface
       public const int CWC_COMMAND_GET_STATUS = CW_GET_STATUS;
       /// <summary>
       /// The Unitec names reuse the general codes where one exists, so CWC_COMMAND_PROCESS is 401
       /// and CWC_COMMAND_PROCESS_WASH_CODE_SALE is 410, equal in value to their general
       /// counterparts.
       /// </summary>
       public const int CWC_COMMAND_PROCESS = CW_PROCESS_COMMAND;
       public const int CWC_COMMAND_PROCESS_WASH_CODE_SALE = CW_GET_CODE;
       public const int CWC_COMMAND_PROCESS_WASH_CODE_VOID = CW_CANCEL_CODE;
       public const int CWC_COMMAND_PROCESS_WASH_CODE_IN_STATUS = CW_GET_CODE_STAUS;
       public const int CWC_COMMAND_LOAD_PRICE_DATA = CW_GET_PRICE_DATA;
       public const int CWC_COMMAND_UPDATE_PRICE_DATA = CW_SET_PRICE_DATA;
       public const int CWC_COMMAND_LOAD_AUDIT_REPORT = CW_GET_REPORT_DATA;
       /// <summary>
       /// Acknowledgement and extra load commands have no general equivalent and take the offsets
       /// 413 to 416, 426 and 427.
       /// </summary>
       public const int CWC_COMMAND_PROCESS_WASH_CODE_SALE_RETURN_ACK = CW_COMMAND_BASE + 13;
       public const int CWC_COMMAND_PROCESS_WASH_CODE_ACK = CW_COMMAND_BASE + 14;
       public const int CWC_COMMAND_WASH_CODE_ACK = CW_COMMAND_BASE + 15;
       public const int CWC_COMMAND_WASH_CODE_ONLY_ACK = CW_COMMAND_BASE + 16;
       public const int CWC_COMMAND_LOAD_PROMOTION_PRICE_DATA = CW_COMMAND_BASE + 26;
       public const int CWC_COMMAND_LOAD_HARDWARE_CONFIGURATION = CW_COMMAND_BASE + 27;
       /// <summary>
       /// Equal to CW_IO_DATA_READY, so this acknowledgement value and the data-ready interface
       /// state are both 2.
       /// </summary>
       public const int CWC_RETURN_ACK_NAA = CW_IO_DATA_READY;

       /// <summary>
       /// ERR_NO_ERROR and ERR_IGNORE are both 0, so a caller cannot tell them apart by value;
       /// ERR_CRC32 and ERR_PORT take their values from PIEUtilities.
       /// </summary>
       public const int ERR_NO_ERROR = 0;
       public const int ERR_IGNORE = 0;
       public const int ERR_COMMAND_NOT_SUPPORTED = 1;
       public const int ERR_CRC32 = PIEUtilities.SYSTEM_SERIAL_CHECK_DIGIT_ERROR;
       public const int ERR_PORT = PIEUtilities.SYSTEM_SERIAL_COM_ERROR;
       public const int ERR_GENERAL = -1;

       /// <summary>
       /// NULL is 0 and SPACE is the ASCII space; DECIMAL to DECIMAL9 span the ASCII digits '0'
       /// (0x30) to '9' (0x39), so subtracting DECIMAL from a digit character gives its value, e.g.
       /// '7' (0x37) - 0x30 = 7.
       /// </summary>
       public const int NULL = 0;
       public const int SPACE = 0x20;
       public const int DECIMAL = 0x30;
       public const int DECIMAL9 = 0x39;
       public const int DECIMAL_TO_CHAR = 7;
       public const int CRC_SIZE = 4;
       public const int ITEM_NAME_SIZE = 20;
       /// <summary>
       /// Alias for REPORT_BUFFER_SIZE, so both equal 5000.
       /// </summary>
       public const int MAX_REPORT_BUFFER_SIZE = REPORT_BUFFER_SIZE;
       public const int DATABITS = 8;
       public const int TIMEOUT = 2000;
       /// <summary>
       /// Only one baud rate is defined; casting PortSpeeds.UNITEC to int gives 9600.
       /// </summary>
       public enum PortSpeeds { UNITEC = 9600 }

       /// <summary>
       /// Plain sequential result codes from 0 to 6; TIMEOUT_ERROR and ERR_COMMAND_NOT_SUPPORTED
       /// are both 1, so keep the two families in separate variables.
       /// </summary>
       public const int NO_ERROR = 0;
       public const int TIMEOUT_ERROR = 1;
       public const int STX_ERROR = 2;
       public const int READ_ERROR = 3;
       public const int CRC_ERROR1 = 4;
       public const int CRC_ERROR2 = 5;
       public const int CRC_ERROR = 6;

       public struct CarWashOptionStruct
       {
           public UInt32 Option;
           public UInt32 PriceLevel;

           /// <summary>
           /// Writes both fields into the caller's struct in place; a is passed by ref because a
           /// struct passed by value is a copy and the assignments would be lost.
           /// </summary>
           public static void Copy(ref CarWashOptionStruct a, CarWashOptionStruct b)
           {
               a.Option = b.Option;
               a.PriceLevel = b.PriceLevel;

           }

       }

       /// <summary>
       /// Must be created with the (int) constructor: a default instance has a null OptionList, and
       /// Copy then throws on the first index.
       /// </summary>
       public struct CarWashRequestCodeStruct
       {
           public UInt32 ProgramNumber;
           public UInt32 PriceLevel;
           public UInt32 OptionCount;
           public CarWashOptionStruct[] OptionList;

           /// <summary>
           /// The int argument is never read; it only selects this constructor over the
           /// parameterless default, so that OptionList gets MAX_FEATURES (12) slots.
           /// </summary>
           public CarWashRequestCodeStruct(int j)
           {
               ProgramNumber = 0;
               PriceLevel = 0;
               OptionCount = 0;
               OptionList = new CarWashOptionStruct[MAX_FEATURES];
           }

           public static void Copy(ref CarWashRequestCodeStruct a, CarWashRequestCodeStruct b)
           {
               a.ProgramNumber = b.ProgramNumber;
               a.PriceLevel = b.PriceLevel;
               a.OptionCount = b.OptionCount;

               // Copies all 12 slots, not only OptionCount of them, into a's own array, so both
               // OptionList arrays need at least MAX_FEATURES elements and the two structs never
               // share one array.
               for (int i = 0; i < MAX_FEATURES; i++)
                   CarWashOptionStruct.Copy(ref a.OptionList[i], b.OptionList[i]);

           }
       }

       public struct CarWashTransactionInfoStruct
       {
           public UInt32 WashPackageNumber;
           public UInt32 Value;

           public static void Copy(ref CarWashTransactionInfoStruct a, CarWashTransactionInfoStruct b)
           {
               a.WashPackageNumber = b.WashPackageNumber;
               a.Value = b.Value;

           }
       }

       /// <summary>
       /// ItemName is a 40-char buffer; Copy moves all 40 chars, so both sides need arrays at least
       /// that long.
       /// </summary>
       public struct CarWashPriceInfoStruct
       {
           public char[] ItemName;
           public UInt32 FullPrice;
           public UInt32 Discount1Price;
           public UInt32 Discount2Price;

           /// <summary>
           /// The unused int selects this constructor, which allocates ItemName; a default instance
           /// leaves ItemName null.
           /// </summary>
           public CarWashPriceInfoStruct(int j)
           {
               ItemName = new char[40];
               FullPrice = 0;
               Discount1Price = 0;
               Discount2Price = 0;
           }

           public static void Copy(ref CarWashPriceInfoStruct a, CarWashPriceInfoStruct b)
           {
               a.FullPrice = b.FullPrice;
               a.Discount1Price = b.Discount1Price;
               a.Discount2Price = b.Discount2Price;

               for (int i = 0; i < 40; i++)
                   a.ItemName[i] = b.ItemName[i];

           }
       }

       public struct CarWashConfigStruct
       {
           public UInt32 ProgramCount;
           public UInt32 OptionCount;
           public CarWashPriceInfoStruct[] ItemInfo;


           /// <summary>
           /// Builds each ItemInfo entry with the (int) constructor so each has its own ItemName
           /// buffer; default entries would leave those buffers null and make Copy throw.
           /// </summary>
           public CarWashConfigStruct(int j)
           {
               ProgramCount = 0;
               OptionCount = 0;
               ItemInfo = new CarWashPriceInfoStruct[MAX_FEATURES];
               for (int count = 0; count < MAX_FEATURES; count++)
                   ItemInfo[count] = new CarWashPriceInfoStruct(0);

           }

           public static void Copy(ref CarWashConfigStruct a, CarWashConfigStruct b)
           {
               a.ProgramCount = b.ProgramCount;
               a.OptionCount = b.OptionCount;

               // Copies into a's existing entries, so each ItemName is copied char by char rather
               // than having its array reference shared.
               for (int i = 0; i < MAX_FEATURES; i++)
                   CarWashPriceInfoStruct.Copy(ref a.ItemInfo[i], b.ItemInfo[i]);

           }

       }


       public struct CarWashCodeStruct
       {
           public UInt32 CarWashCode;
           public UInt32 CodeValue;

           public static void Copy(ref CarWashCodeStruct a, CarWashCodeStruct b)
           {
               a.CarWashCode = b.CarWashCode;
               a.CodeValue = b.CodeValue;

           }
       }
       /// <summary>
       /// Groups a command value, three status words, a return code and the nested request, wash
       /// code, configuration, transaction and report data in one value.
       /// </summary>
       public struct CarWashDataStruct
       {
           public string CarWashTypePtr;
           public UInt32 Command;
           public UInt32 CustomerStatus;
           public UInt32 ControllerStatus;
           public UInt32 WashStatus;
           public UInt32 ReturnCode;
           public CarWashRequestCodeStruct RequestCodeInfo;
           public CarWashCodeStruct CarWashCodeData;
           public CarWashConfigStruct CarWashConfig;
           public CarWashTransactionInfoStruct TransActionData;
           public char[] ReportData;

           /// <summary>
           /// Allocates every nested array through the (int) constructors and starts WashStatus at
           /// CW_WASH_OUT_OF_SERVICE rather than 0; CarWashCodeData and TransActionData hold no
           /// arrays, so their default constructors are enough.
           /// </summary>
           public CarWashDataStruct(int j)
           {
               CarWashTypePtr = "";
               Command = 0;
               CustomerStatus = 0;
               ControllerStatus = 0;
               WashStatus = CW_WASH_OUT_OF_SERVICE;
               ReturnCode = 0;
               RequestCodeInfo = new CarWashRequestCodeStruct(0);
               CarWashCodeData = new CarWashCodeStruct();
               CarWashConfig = new CarWashConfigStruct(0);
               TransActionData = new CarWashTransactionInfoStruct();
               ReportData = new char[REPORT_BUFFER_SIZE];

           }


           /// <summary>
           /// Copies field by field and array by array into a's existing buffers, so a and b must
           /// both have been built with the (int) constructor; only CarWashTypePtr is assigned by
           /// reference, and strings cannot be changed in place.
           /// </summary>
           public static void Copy(ref CarWashDataStruct a, CarWashDataStruct b)
           {
               a.CarWashTypePtr = b.CarWashTypePtr;
               a.Command = b.Command;
               a.CustomerStatus = b.CustomerStatus;
               a.ControllerStatus = b.ControllerStatus;
               a.WashStatus = b.WashStatus;
               a.ReturnCode = b.ReturnCode;
               CarWashRequestCodeStruct.Copy(ref a.RequestCodeInfo, b.RequestCodeInfo);
               CarWashCodeStruct.Copy(ref a.CarWashCodeData, b.CarWashCodeData);
               CarWashConfigStruct.Copy(ref a.CarWashConfig, b.CarWashConfig);
               CarWashTransactionInfoStruct.Copy(ref a.TransActionData, b.TransActionData);
               // Copies all 5000 report chars, however much of the buffer holds text.
               for (int i = 0; i < REPORT_BUFFER_SIZE; i++)
                   a.ReportData[i] = b.ReportData[i];


           }
       }
   }
}
