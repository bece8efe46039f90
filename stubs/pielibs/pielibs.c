/*
 * Stand-in for pielibs, the native pump controller and tank gauge library (a device driver these machines lack).
 * Built with gcc as libpielibs.so. It simulates pumps from what it is sent: prices per hose, an authorization
 * that lifts the nozzle and fuels at the hose price up to the preset (money, volume, or fill-up), the completed
 * sale, payout, stop/resume, deauthorization and hose totals; and tank reports for the tank number asked for.
 * Time drives the fuelling: PIELIBS_FLOW volume units a second (default 1).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <time.h>

typedef struct{int index,brand;int ethernet_addr[4];int comNumber,connectionType,should_log;char log_filename[512];}DISPENSER_CFG_t;
typedef struct{uint8_t DeviceNumber,VolumeDP,DollarDP,PPUDP,NumOfDisplays,ModelType,IsGallons,Gilbarco_SFC,Gilbarco_HoseTest,
 Gilbarco_5_6_digit,Gilbacro_No_Hose_Auth,Wayne_BCD,Wayne_MOPButtons,Wayne_SingleHose,Bennet_B2FO,Deer_4DigitPreset,
 PMC_VolumePreset,Bennett_Hydrogen,Slowdown;}pump_config_struct;
typedef struct{pump_config_struct startup_configs[16];}pump_startup_config_struct;
typedef struct{int pumpNum,hoseNum;double CreditPPG,CashPPG;int slowdown;}price_struct;
typedef struct{int pumpNum,hoseNum,IsHoseLock,MHLFlag,MOP,tier;double DolPreset,VolPreset;}auth_struct;
typedef struct{int pumpNumber,pump_exists,sale_complete,flowing,drive_away,stopped,off_hook,logged_on,auth_sent,armed,
 customer_made_selection,hose_handle;}pump_status_struct;
typedef struct{int pumpNum,hose,MOP,salePPU,salePreset;double saleDollar,saleVolume;int totalsType;uint32_t StateOfCharge;}sale_struct;
typedef struct{int pumpNumber,hoseNumber;uint64_t VolTotals,CashTotals,CreditTotals;int totalsType;uint32_t CashPPG,CreditPPG;
 uint8_t Blend;uint32_t StateOfCharge;}pump_totals_struct;
typedef struct{int pumpNumber;char infoString[420];}pump_info_struct;
typedef struct{int pumpNum,hoseNum,blendRatio;}blend_ratio_struct;
typedef struct{char flag;int DeviceNumber,DeviceType,ErrorCode,Operation;char ErrorMsg[25],SectionID[25];}error_struct;
typedef struct{int ATGSales,dev_type,dev_brand,com_port_handle;}ATG_DEVICE_INFO_t;
typedef struct{int TankNum,report_status,monitor_type;char inventory_report[1000],alarm_report[1000],leak_report[200],
 delivery_report[5000];}ATG_report_struct;

#define MAX_PUMPS 1700
#define HOSES 8
#define FILL_UP_VOLUME 20000      /* volume x1000 a fill-up takes */

typedef struct {
    int exists, auth, armed, off_hook, flowing, stopped, sale_complete;
    int hose, tier, mop;                       /* mop: 0 money, 1 volume, 2 fill-up */
    double preset;                             /* cents, or volume x100 */
    int64_t vol, cents;                        /* volume x1000, money x100 */
    double last;                               /* time fuelling was last advanced */
    int cash[HOSES], credit[HOSES];            /* price x1000 */
    uint64_t voltot[HOSES], cashtot[HOSES], credittot[HOSES];
} pump_t;

static pump_t pumps[MAX_PUMPS + 1];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static ATG_DEVICE_INFO_t atg;
static int atg_started;

#define MAX_REPORTS 64
static struct { unsigned id; int tank; double started; } reports[MAX_REPORTS];
static int report_count;

static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }
static pump_t *pump(int n) { return (n >= 1 && n <= MAX_PUMPS) ? &pumps[n] : NULL; }
static int ppu(pump_t *p) { return p->tier == 1 ? p->cash[p->hose - 1] : p->credit[p->hose - 1]; }

static void complete_sale(pump_t *p)
{
    p->flowing = p->off_hook = p->armed = p->auth = 0;
    p->sale_complete = 1;
    p->voltot[p->hose - 1] += p->vol;
    if (p->tier == 1) p->cashtot[p->hose - 1] += p->cents; else p->credittot[p->hose - 1] += p->cents;
}

/* moves an authorized pump on: nozzle up, then fuelling at the hose price until the preset is reached */
static void advance(pump_t *p)
{
    double t = now();
    if (!p->auth || p->stopped) { p->last = t; return; }
    if (!p->off_hook) { p->off_hook = p->armed = 1; p->last = t; return; }
    const char *f = getenv("PIELIBS_FLOW");
    double flow = f ? atof(f) : 1.0;
    p->flowing = 1;
    int64_t vol = p->vol + (int64_t)((t - p->last) * flow * 1000);
    p->last = t;
    int64_t limit = p->mop == 0 ? (int64_t)(p->preset * 10000.0 / ppu(p)) : p->mop == 1 ? (int64_t)(p->preset * 10) : FILL_UP_VOLUME;
    if (p->mop == 0 && p->preset <= 0) limit = FILL_UP_VOLUME;
    if (vol >= limit) vol = limit;
    p->vol = vol;
    p->cents = (vol * ppu(p) + 5000) / 10000;
    if (p->mop == 0 && p->preset > 0 && vol == limit) p->cents = (int64_t)p->preset;
    if (vol == limit) complete_sale(p);
}

void StartPumpController(DISPENSER_CFG_t cfg, pump_startup_config_struct startup) { (void)cfg; (void)startup; }
void StartDiagnostics(int diagPort) { (void)diagPort; }
void ShutdownDLL(void) {}
void ConfigurePumpDLL(pump_config_struct cfg) { (void)cfg; }
void SetBlendRatio(blend_ratio_struct b) { (void)b; }
void GetError(error_struct *e) { memset(e, 0, sizeof(*e)); }

void SendPrices(price_struct pr)
{
    pthread_mutex_lock(&lock);
    pump_t *p = pump(pr.pumpNum);
    if (p && pr.hoseNum >= 1 && pr.hoseNum <= HOSES) {
        p->cash[pr.hoseNum - 1] = (int)pr.CashPPG;
        p->credit[pr.hoseNum - 1] = (int)pr.CreditPPG;
        p->exists = p->cash[0] > 0 || p->credit[0] > 0;
    }
    pthread_mutex_unlock(&lock);
}

void SendAuth(auth_struct a)
{
    pthread_mutex_lock(&lock);
    pump_t *p = pump(a.pumpNum);
    if (p && p->exists && !p->auth && !p->sale_complete) {
        p->auth = 1;
        p->hose = (a.hoseNum >= 1 && a.hoseNum <= HOSES) ? a.hoseNum : 1;
        p->tier = a.tier;
        p->mop = a.MOP;
        p->preset = a.MOP == 1 ? a.VolPreset : a.DolPreset;
        p->vol = p->cents = 0;
        p->last = now();
    }
    pthread_mutex_unlock(&lock);
}

void GetPumpStaus(pump_status_struct *s)
{
    pthread_mutex_lock(&lock);
    pump_t *p = pump(s->pumpNumber);
    if (p) {
        advance(p);
        s->pump_exists = s->logged_on = p->exists;
        s->sale_complete = p->sale_complete;
        s->flowing = p->flowing;
        s->stopped = p->stopped;
        s->off_hook = p->off_hook;
        s->auth_sent = p->auth;
        s->armed = p->armed;
        s->customer_made_selection = p->off_hook;
        s->hose_handle = p->off_hook ? p->hose : 0;
        s->drive_away = 0;
    }
    pthread_mutex_unlock(&lock);
}

void GetSaleInfo(sale_struct *s)
{
    pthread_mutex_lock(&lock);
    pump_t *p = pump(s->pumpNum);
    if (p) {
        s->hose = p->hose;
        s->MOP = p->tier;
        s->salePPU = p->hose ? ppu(p) : 0;
        s->salePreset = p->mop == 0 ? (int)p->preset : 0;
        s->saleDollar = (double)p->cents;
        s->saleVolume = (double)p->vol;
        s->StateOfCharge = 0;
    }
    pthread_mutex_unlock(&lock);
}

void GetDispenserInfo(pump_info_struct *i)
{
    snprintf(i->infoString, sizeof(i->infoString), "PIELIBS STAND-IN PUMP %d", i->pumpNumber);
}

void GetPumpTotals(pump_totals_struct *t)
{
    pthread_mutex_lock(&lock);
    pump_t *p = pump(t->pumpNumber);
    if (p && t->hoseNumber >= 1 && t->hoseNumber <= HOSES) {
        int h = t->hoseNumber - 1;
        t->VolTotals = p->voltot[h];
        t->CashTotals = p->cashtot[h];
        t->CreditTotals = p->credittot[h];
        t->CashPPG = p->cash[h];
        t->CreditPPG = p->credit[h];
    }
    pthread_mutex_unlock(&lock);
}

void PayoutSale(int n)
{
    pthread_mutex_lock(&lock);
    pump_t *p = pump(n);
    if (p && p->sale_complete) { p->sale_complete = 0; p->vol = p->cents = 0; p->hose = 0; }
    pthread_mutex_unlock(&lock);
}

void StopPump(int n)
{
    pthread_mutex_lock(&lock);
    pump_t *p = pump(n);
    if (p) { advance(p); p->stopped = 1; p->flowing = 0; }
    pthread_mutex_unlock(&lock);
}

void ResumePump(int n)
{
    pthread_mutex_lock(&lock);
    pump_t *p = pump(n);
    if (p) { p->stopped = 0; p->last = now(); }
    pthread_mutex_unlock(&lock);
}

void SendDeatuh(int n)
{
    pthread_mutex_lock(&lock);
    pump_t *p = pump(n);
    if (p && p->auth) {
        if (p->vol > 0) complete_sale(p);
        else { p->auth = p->armed = p->off_hook = p->flowing = 0; p->hose = 0; }
    }
    pthread_mutex_unlock(&lock);
}

void StartTankMonitor(ATG_DEVICE_INFO_t info)
{
    pthread_mutex_lock(&lock);
    atg = info;
    atg_started = 1;
    pthread_mutex_unlock(&lock);
}

/* a report is busy (1) for a second after it is started, then ready (2); 0 = unknown */
int ATG_StartReport(int TankNum, unsigned id)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (atg_started && report_count < MAX_REPORTS) {
        reports[report_count].id = id;
        reports[report_count].tank = TankNum;
        reports[report_count].started = now();
        report_count++;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

static int find_report(unsigned id)
{
    for (int i = report_count - 1; i >= 0; i--) if (reports[i].id == id) return i;
    return -1;
}

int ATG_ReportStatus(unsigned id)
{
    pthread_mutex_lock(&lock);
    int i = find_report(id);
    int status = i < 0 ? 0 : (now() - reports[i].started < 1.0 ? 1 : 2);
    pthread_mutex_unlock(&lock);
    return status;
}

int ATG_ReturnReport(ATG_report_struct *r, unsigned id)
{
    pthread_mutex_lock(&lock);
    int i = find_report(id);
    memset(r, 0, sizeof(*r));
    int rc = 0;
    if (i >= 0 && now() - reports[i].started >= 1.0) {
        int tank = reports[i].tank;
        const char *model = atg.dev_brand == 101 ? "TLS-250" : "TLS-350";
        r->TankNum = tank;
        r->report_status = 2;
        r->monitor_type = atg.dev_brand;
        snprintf(r->inventory_report, sizeof(r->inventory_report), "%s PORT %d TANK %d INVENTORY VOLUME=%d ULLAGE=%d HEIGHT=%d WATER=0 TEMP=15.0",
                 model, atg.com_port_handle, tank, 20000 - tank * 1000, 10000 + tank * 1000, 1500 - tank * 50);
        snprintf(r->alarm_report, sizeof(r->alarm_report), "%s TANK %d ALARMS NONE", model, tank);
        snprintf(r->leak_report, sizeof(r->leak_report), "%s TANK %d LEAK TEST PASS", model, tank);
        snprintf(r->delivery_report, sizeof(r->delivery_report), "%s TANK %d DELIVERIES NONE", model, tank);
        rc = 1;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}
