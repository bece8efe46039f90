/*
 * Holds the state of one fuel dispenser: pump status flags, current sale and preset values,
 * per-hose grades, prices and totals, decimal settings, limits, IFSF values and a first-in,
 * first-out queue of pending commands. All members except the model type are public fields with no
 * logic of their own, so other code reads and writes them directly. The constructor records the
 * dispenser id, sets every hose's grade to the character '0', clears the new-totals flags and
 * starts a stopwatch that runs from construction onward.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelroLia
{
     public class GeneralDispenser
     {
         public int exists = 0;

       //Pump stuff
       public int dispenserid = 0;
       public int OffHook = 0;
       public int LoggedOn = 0;
       public int Armed = 0;
       public int Authorized = 0;
       public int SaleReady = 0;
       public int SaleReady_Forced = 0;
       public int FuelFlowing = 0;
       public int DriveAway = 0;
       public int Stopped = 0;
       public int SaleHose = 0;
       public int SaleMOP = 0;   
       public decimal SaleDollar = 0;
       public decimal lastSaleDollar = 0;
       public decimal SaleVolume = 0;
       public int CustomerMadeSelection = 0;
       public byte MHLFlag = 0;

       public decimal SalePPU = 0;
       public decimal SalePreset = 0;
       public decimal PresetDollar = 0;
       public decimal PresetVolume = 0;
       public int PresetType = 0;
       public int TotalsType = 48;

       //Grade Data
       public char[] assignedgrades = new char[General.MAX_HOSES];
       /// <summary>
       /// Every per-hose array has General.MAX_HOSES entries; the constructor sets only
       /// assignedgrades and gotNewTotals, so the decimal and int arrays start at 0.
       /// </summary>
       public decimal[] cashprices = new decimal[General.MAX_HOSES];
       public decimal[] creditprices = new decimal[General.MAX_HOSES];
       public decimal[] cashdiscountprices = new decimal[General.MAX_HOSES];
       public decimal[] creditdiscountprices = new decimal[General.MAX_HOSES];
       public decimal[] cashtotal = new decimal[General.MAX_HOSES];
       public decimal[] credittotal = new decimal[General.MAX_HOSES];
       public decimal[] volumetotal = new decimal[General.MAX_HOSES];
       public decimal[] cashtotal_received = new decimal[General.MAX_HOSES];
       public decimal[] credittotal_received = new decimal[General.MAX_HOSES];
       public decimal[] volumetotal_received = new decimal[General.MAX_HOSES];
       public bool waitingOnTotals = false;
       public bool[] gotNewTotals = new bool[General.MAX_HOSES];

       public decimal stateofcharge = 0;

       public int[] blend = new int[General.MAX_HOSES];

       //Misc
       public int volumedecimals = 3;
       public int amountdecimals = 2;
       /// <summary>
       /// Starts at -1, which no decimal count takes, so it differs from amountdecimals (2) until
       /// other code sets it.
       /// </summary>
       public int lastamountdecimals = -1;
       public int pricedecimals = 3;
       public int ppux10 = 0;
       public bool sendprices = true;
       public bool hasDiscoutBeenSet = false;
       public bool isDiscountEnabled = false;
       public bool clearDiscountAfterSale = true;
       public bool isPriceDelayEnabled = false;
       public string dispenserInfo = "";
       public string lastDispenserInfo = "";
       public int ask_for_totals_flag = 1;
       public String reservedport = string.Empty;

       public int TotalVolDP = 3;
       public int TotalCashDP = 2;
       public int TotalCreditDP = 2;
       public int slowdown = 15;

       public decimal amountlimit = 1000;
       public decimal volumelimit = 999;
       public int fuelmode = 1;

       //Queue for commands to the same pump
       public Queue<GeneralDispenserCommand> commands = new Queue<GeneralDispenserCommand>();

        /// <summary>
        /// Field initializers run before this body, so IFSFStopwatch and the arrays already exist
        /// here; each grade becomes the digit character '0', not the null character a new char
        /// array holds.
        /// </summary>
        public GeneralDispenser(int dispenserid)
        {
           this.dispenserid = dispenserid;
           for (int i = 0; i < General.MAX_HOSES; i++)
           {
               assignedgrades[i] = '0';
               gotNewTotals[i] = false;
           }
           IFSFStopwatch.Start();
        }

        private General.PumpModelType_t pumpmodeltype = General.PumpModelType_t.UNKNOWN_MODEL_TYPE;

        public int autoauthorize1 = 0;
        public int autoauthorize2 = 0;
        public int autopay1 = 0;
        public int autopay2 = 0;

        //H2 Specific Variables
        public decimal HydrogenTankSize = 15;

        //Track if fuel was auth from external source
        public bool WasAuthFromBridge = false;

        //IFSF Specific Variables
        public string IFSF_FPState = "FDC_READY";
        public string IFSF_ReleaseToken = "";
        public string IFSF_AuthAppSender = "BRIDGE";
        public string IFSF_AuthWorkstationID = "BRIDGE";
        public string IFSF_AuthTransSeqNum = "";
        /// <summary>
        /// Created with the object and started by the constructor, so its elapsed time counts from
        /// when the dispenser was built unless other code resets it.
        /// </summary>
        public System.Diagnostics.Stopwatch IFSFStopwatch = new System.Diagnostics.Stopwatch();

     }
}
