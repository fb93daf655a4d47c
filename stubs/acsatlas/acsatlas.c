/*
 * STAND-IN for the proprietary ACS atlas library (acsatlas64), which can't be had here.
 * It implements only the functions that RalreVia.AcsAtlas (RalreVia.AcsAtlas/src/AcsNative.cs)
 * calls, over a small text atlas, acsatlas.txt, read from the folder given to acsa_set_atlas_path:
 *   C|name|abbr                                        a country or US state (line order = index;
 *                                                       the first 52 are the US states and DC)
 *   K|country abbr|county number|name                  a county
 *   P|country abbr|city|county|dup|latSec|lonSecW|ttin|tzin
 *                                                      a city (latitude N+, longitude W+, arc seconds)
 *   Z|tzin|YYYY-MM-DD HH:MM=zone;...                   standard zone from a local date, in 4-second units W+
 *                                                      (tzin below 12000 is itself a fixed zone)
 *   T|ttin|YYYY-MM-DD HH:MM=type;...[;US|EU]           zone type (0 std, 1 DST, 2 war, 3 double, 5 half)
 *                                                      from a local standard date; US/EU add those rules
 * Before a place's first zone entry it keeps local mean time, as the ACS atlas does.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAXC 64
#define MAXE 64

typedef struct { char name[61], abbr[61]; } Country;
typedef struct { int country; char name[61], abbr[61]; } Alternate;
typedef struct { int country, number; char name[61]; } County;
typedef struct { int country, county, dup, lat, lon, ttin, tzin; char name[61]; } City;
typedef struct { int id, n, rule; long long when[MAXE]; int value[MAXE]; } Table; /* when: local minutes */

static char atlasPath[1024] = ".";
static int loaded;
static Country countries[256]; static int nCountries;
static Alternate alternates[256]; static int nAlternates;
static County counties[1024]; static int nCounties;
static City cities[4096]; static int nCities;
static Table zones[MAXC], types[MAXC]; static int nZones, nTypes;
static int current = -1;
static int cityOf[4096], nCityOf; /* indexes into cities[] of the current country, sorted by name */

/* ------------------------------------------------------------------ time */
static long long daysFromCivil(int y, int m, int d) {
    y -= m <= 2;
    long long era = (y >= 0 ? y : y - 399) / 400;
    long long yoe = y - era * 400;
    long long doy = (153 * (m + (m > 2 ? -3 : 9)) + 2) / 5 + d - 1;
    return era * 146097 + yoe * 365 + yoe / 4 - yoe / 100 + doy - 719468;
}
static long long minutesOf(int y, int m, int d, int h, int mi) { return daysFromCivil(y, m, d) * 1440 + h * 60 + mi; }
static void civilFromMinutes(long long t, int *y, int *m, int *d, int *h, int *mi) {
    long long z = (t >= 0 ? t : t - 1439) / 1440, rem = t - z * 1440;
    *h = (int)(rem / 60); *mi = (int)(rem % 60);
    z += 719468;
    long long era = (z >= 0 ? z : z - 146096) / 146097, doe = z - era * 146097;
    long long yoe = (doe - doe / 1460 + doe / 36524 - doe / 146096) / 365, doy = doe - (365 * yoe + yoe / 4 - yoe / 100);
    long long mp = (5 * doy + 2) / 153;
    *d = (int)(doy - (153 * mp + 2) / 5 + 1);
    *m = (int)(mp < 10 ? mp + 3 : mp - 9);
    *y = (int)(yoe + era * 400 + (*m <= 2));
}
static int weekday(int y, int m, int d) { long long z = daysFromCivil(y, m, d); return (int)(((z % 7) + 11) % 7); } /* 0 Sunday */
static int nthSunday(int y, int m, int n) { int d = 1 + (7 - weekday(y, m, 1)) % 7; return d + 7 * (n - 1); }
static int lastSunday(int y, int m) { int dim = (int)(daysFromCivil(m == 12 ? y + 1 : y, m == 12 ? 1 : m + 1, 1) - daysFromCivil(y, m, 1)); return dim - weekday(y, m, dim); }
static int acsInteger(long long t) { int y, m, d, h, mi; civilFromMinutes(t, &y, &m, &d, &h, &mi); return y * 624000 + m * 48000 + d * 1500 + h * 60 + mi; }

static const int zoneTypeOffsets[6] = { 0, -900, -900, -1800, 0, -450 };
static const int zoneBounds[47] = { 0, 900, 1800, 2700, 3150, 3600, 4050, 4500, 5400, 6300, 7200, 7650, 8100, 8550, 9000,
    9450, 9900, 10350, 10800, -900, -1800, -2250, -2475, -2700, -3150, -3600, -4050, -4500, -4950, -5175, -5400, -5850,
    -6300, -6600, -6750, -7200, -7650, -8100, -8550, -9000, -9450, -9900, -10350, -10800, -11475, -11700, -12600 };
static const char *zoneAbbrs[47][6] = {
    {"UT","BST","BST","BDST","LMT","BHDT"}, {"WAT","EGST","WAT","WAT","LMT","WAHD"}, {"AT","FDT","AT","AT","LMT","AZHD"},
    {"BZT2","BZ2D","BZ2W","XXX","LMT","BZHD"}, {"NST","NDT","NWT","NDDT","LMT","NHDT"}, {"AST","ADT","AWT","XXX","LMT","AHD"},
    {"VET","VET","VET","XXX","LMT","VHDT"}, {"EST","EDT","EWT","XXX","LMT","EHDT"}, {"CST","CDT","CWT","XXX","LMT","CHDT"},
    {"MST","MDT","MWT","XXX","LMT","MHDT"}, {"PST","PDT","PWT","XXX","LMT","PHDT"}, {"PIT","PIDT","PIWT","XXX","LMT","PIHD"},
    {"YST","YDT","YWT","XXX","LMT","YHDT"}, {"MART","MART","MART","XXX","LMT","MAHD"}, {"AHST","AHDT","AHWT","XXX","LMT","AHHD"},
    {"HST","HDT","HWT","XXX","LMT","HHDT"}, {"BET","BDT","BWT","XXX","LMT","BHD"}, {"SAMT","SAMT","SAMT","XXX","LMT","SAHD"},
    {"IDLW","IDLW","IDLW","XXX","LMT","IDLW"}, {"CET","CEDT","CEWT","XXX","LMT","CEHD"}, {"EET","EEDT","EETW","XXX","LMT","EEHD"},
    {"BEAT","BEAT","BEAT","XXX","LMT","XXX"}, {"BEAUT","BEAUT","BEAUT","XXX","LMT","XXX"}, {"BAT","BADT","BAWT","XXX","LMT","BAHD"},
    {"IT","IRDT","IRWT","XXX","LMT","IRHD"}, {"USZ3","USZ3S","USZ3","XXX","LMT","UZ3HD"}, {"AFT","AFDT","AFWT","XXX","LMT","AFHD"},
    {"USZ4","USZ4S","USZ4","XXX","LMT","UZ4HD"}, {"IST","IDT","IWT","XXX","LMT","IHDT"}, {"NPT","NPT","NPT","XXX","LMT","NPHD"},
    {"USZ5","USZ5S","USZ5","XXX","LMT","UZ5HD"}, {"NSUT","NSDT","NSWT","XXX","LMT","NSHD"}, {"USZ6","USZ6S","USZ6","XXX","LMT","UZ6HD"},
    {"MALT","MALT","MALT","XXX","LMT","MLHD"}, {"JT","JTD","JTW","XXX","LMT","JHD"}, {"AWST","AWDT","AWWT","XXX","LMT","AWHD"},
    {"MT","MODT","MOWT","XXX","LMT","MOHD"}, {"JST","JDT","JWT","XXX","LMT","JHDT"}, {"ACST","ACDT","ACWT","XXX","LMT","ACHD"},
    {"AEST","AEDT","AEWT","XXX","LMT","AEHD"}, {"LHST","LHDT","LHWT","XXX","LMT","LHHD"}, {"UZ10","UZ10S","UZ10","XXX","LMT","UZ10H"},
    {"NZ","NZS","NZW","XXX","LMT","NZHD"}, {"NZT","NZST","NZWT","XXX","LMT","NZHDT"}, {"CHAST","CHADT","XXX","XXX","LMT","CHHD"},
    {"UZ12","UZ12S","UZ12","XXX","LMT","UZ12H"}, {"LINT","LINDT","LINT","XXX","LMT","LINHD"} };

void GetZoneTypeAbbreviationA(char *buf, int zone, int type) {
    for (int i = 0; i < 47; i++)
        if (zoneBounds[i] == zone && type >= 0 && type < 6) { snprintf(buf, 16, "%s", zoneAbbrs[i][type]); return; }
    snprintf(buf, 16, "%.2f", (zone + (type >= 0 && type < 6 ? zoneTypeOffsets[type] : 0)) / 900.0);
}

/* ------------------------------------------------------------------ loading */
static int countryByAbbr(const char *s) {
    for (int i = 0; i < nCountries; i++) if (!strcasecmp(countries[i].abbr, s) || !strcasecmp(countries[i].name, s)) return i;
    return -1;
}
static void copyField(char *dst, const char *src) { snprintf(dst, 61, "%s", src ? src : ""); }

static void readTable(Table *t, char *spec) {
    t->n = 0; t->rule = 0;
    for (char *item = strtok(spec, ";"); item; item = strtok(NULL, ";")) {
        while (isspace((unsigned char)*item)) item++;
        int y, m, d, h, mi, v;
        if (!strncmp(item, "US", 2)) t->rule = 1;
        else if (!strncmp(item, "EU", 2)) t->rule = 2;
        else if (sscanf(item, "%d-%d-%d %d:%d=%d", &y, &m, &d, &h, &mi, &v) == 6 && t->n < MAXE) {
            t->when[t->n] = minutesOf(y, m, d, h, mi); t->value[t->n++] = v;
        }
    }
}

void acsa_set_atlas_path(const char *path) { snprintf(atlasPath, sizeof atlasPath, "%s", path ? path : "."); }

void ReadVersion2(void) {
    char file[1100], line[1024];
    snprintf(file, sizeof file, "%s/acsatlas.txt", atlasPath);
    FILE *f = fopen(file, "r");
    nCountries = nAlternates = nCounties = nCities = nZones = nTypes = 0; loaded = 0; current = -1;
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *fields[10] = {0}; int n = 0;
        for (char *p = line; p && n < 10; ) { fields[n++] = p; p = strchr(p, '|'); if (p) *p++ = 0; }
        if (n == 3 && !strcmp(fields[0], "C") && nCountries < 256) {
            copyField(countries[nCountries].name, fields[1]); copyField(countries[nCountries++].abbr, fields[2]);
        } else if (n == 4 && !strcmp(fields[0], "K") && nCounties < 1024) {
            County *c = &counties[nCounties++]; c->country = countryByAbbr(fields[1]); c->number = atoi(fields[2]); copyField(c->name, fields[3]);
        } else if (n == 9 && !strcmp(fields[0], "P") && nCities < 4096) {
            City *c = &cities[nCities++]; c->country = countryByAbbr(fields[1]); copyField(c->name, fields[2]);
            c->county = atoi(fields[3]); c->dup = atoi(fields[4]); c->lat = atoi(fields[5]); c->lon = atoi(fields[6]);
            c->ttin = atoi(fields[7]); c->tzin = atoi(fields[8]);
        } else if (n == 3 && !strcmp(fields[0], "Z") && nZones < MAXC) {
            zones[nZones].id = atoi(fields[1]); readTable(&zones[nZones++], fields[2]);
        } else if (n == 3 && !strcmp(fields[0], "T") && nTypes < MAXC) {
            types[nTypes].id = atoi(fields[1]); readTable(&types[nTypes++], fields[2]);
        }
    }
    fclose(f);
    loaded = 1;
}

/* ------------------------------------------------------------------ countries */
int GetCountryCount(void) { return nCountries; }

int GetCountryAtIndexA(char *name, char *abbr, int i) {
    if (i < 0 || i >= nCountries) { name[0] = abbr[0] = 0; return -1; }
    copyField(name, countries[i].name); copyField(abbr, countries[i].abbr);
    return i;
}

static int cmpCity(const void *a, const void *b) { return strcasecmp(cities[*(const int *)a].name, cities[*(const int *)b].name); }

int SetCountryByIndex(int i) {
    if (i < 0 || i >= nCountries) return -1;
    current = i; nCityOf = 0;
    for (int c = 0; c < nCities; c++) if (cities[c].country == i) cityOf[nCityOf++] = c;
    qsort(cityOf, nCityOf, sizeof(int), cmpCity);
    return i;
}

static void trimmedCountry(const char *s, char *out) {
    while (isspace((unsigned char)*s)) s++;
    snprintf(out, 61, "%s", s);
    size_t len = strlen(out);
    while (len && isspace((unsigned char)out[len - 1])) out[--len] = 0;
    if (len > 6 && !strcasecmp(out + len - 6, " (USA)")) out[len - 6] = 0;
}

static int setCountry(const char *s, int names, int alts) {
    char name[61]; trimmedCountry(s ? s : "", name);
    if (names) for (int i = 0; i < nCountries; i++)
        if (!strcasecmp(countries[i].name, name) || !strcasecmp(countries[i].abbr, name)) return SetCountryByIndex(i);
    if (alts) for (int i = 0; i < nAlternates; i++)
        if (!strcasecmp(alternates[i].name, name) || !strcasecmp(alternates[i].abbr, name)) return SetCountryByIndex(alternates[i].country);
    return -1;
}
int SetCountryByNameA(const char *s) { return setCountry(s, 1, 1); }
int SetCountryByNameA_AlternatesExcluded(const char *s) { return setCountry(s, 1, 0); }
int SetCountryByNameA_AlternatesOnly(const char *s) { return setCountry(s, 0, 1); }

void AddCountryAlternate(int i, const char *name, const char *abbr) {
    if (i < 0 || i >= nCountries || nAlternates >= 256) return;
    alternates[nAlternates].country = i; copyField(alternates[nAlternates].name, name); copyField(alternates[nAlternates++].abbr, abbr);
}
int GetAlternateCount(void) { return nAlternates; }
int GetAlternateAtIndexA(char *name, char *abbr, int n) {
    if (n < 0 || n >= nAlternates) { name[0] = abbr[0] = 0; return -1; }
    copyField(name, alternates[n].name); copyField(abbr, alternates[n].abbr);
    return alternates[n].country;
}

/* ------------------------------------------------------------------ cities */
int GetCityCount(void) { return current < 0 ? 0 : nCityOf; }

int GetCityAtIndexA(char *name, int i, const char *markPrimary) {
    (void)markPrimary;
    if (current < 0 || i < 0 || i >= nCityOf) { name[0] = 0; return -1; }
    copyField(name, cities[cityOf[i]].name);
    return cities[cityOf[i]].dup;
}

static void fillFields(const City *c, int *df) {
    df[0] = c->county + 1000 * c->dup; df[1] = c->lat; df[2] = c->lon; df[3] = c->ttin; df[4] = c->tzin; df[5] = c->country;
}

void ReadDataFields(int i, int *df) {
    if (current < 0 || i < 0 || i >= nCityOf) return;
    fillFields(&cities[cityOf[i]], df);
}

int GetCountyNameFromNumberA(char *county, int n) {
    county[0] = 0;
    for (int i = 0; n != 0 && i < nCounties; i++)
        if (counties[i].country == current && counties[i].number == n) { copyField(county, counties[i].name); return 0; }
    return n == 0 ? 0 : -1;
}

int GetIndexesOfDuplicateCitiesA(const char *name, int *indexes) {
    int count = 0;
    for (int i = 0; i < nCityOf && count < 10; i++)
        if (!strcasecmp(cities[cityOf[i]].name, name)) indexes[count++] = i;
    return count;
}

/* "City[, County], Country": the city's index in its country, or -1 no city, -2 no country, -4 no county, -5 no atlas */
int FindCityA(const char *placename, char *city, char *county, char *country, int *df) {
    city[0] = county[0] = country[0] = 0;
    if (!loaded) return -5;
    char buf[256], *parts[4]; int n = 0;
    snprintf(buf, sizeof buf, "%s", placename ? placename : "");
    for (char *p = buf; p && n < 4; ) { parts[n++] = p; p = strchr(p, ','); if (p) *p++ = 0; }
    for (int i = 0; i < n; i++) { while (isspace((unsigned char)*parts[i])) parts[i]++; size_t l = strlen(parts[i]); while (l && isspace((unsigned char)parts[i][l - 1])) parts[i][--l] = 0; }
    if (n < 2 || SetCountryByNameA(parts[n - 1]) < 0) return -2;
    int countyNumber = -1;
    if (n > 2) {
        for (int i = 0; i < nCounties; i++)
            if (counties[i].country == current && !strcasecmp(counties[i].name, parts[1])) countyNumber = counties[i].number;
        if (countyNumber < 0) return -4;
    }
    for (int i = 0; i < nCityOf; i++) {
        const City *c = &cities[cityOf[i]];
        if (strcasecmp(c->name, parts[0]) || (countyNumber >= 0 && c->county != countyNumber)) continue;
        copyField(city, c->name); copyField(country, countries[current].name);
        GetCountyNameFromNumberA(county, c->county);
        fillFields(c, df);
        return i;
    }
    return -1;
}

/* ------------------------------------------------------------------ zones and types */
static Table *findTable(Table *tables, int n, int id) { for (int i = 0; i < n; i++) if (tables[i].id == id) return &tables[i]; return NULL; }

typedef struct { long long ut; int zone, type; } Change;
static Change changes[4096]; static int nChanges;

static void addChange(long long ut, int zone, int type) { if (nChanges < 4096) { changes[nChanges].ut = ut; changes[nChanges].zone = zone; changes[nChanges++].type = type; } }
static int cmpChange(const void *a, const void *b) { long long d = ((const Change *)a)->ut - ((const Change *)b)->ut; return d < 0 ? -1 : d > 0; }

/* Standard zone (4-second units W+) at a local standard time; 0x7fffffff before the first entry (local mean time). */
static int zoneAt(int tzin, long long local) {
    if (tzin < 12000) return tzin;
    Table *z = findTable(zones, nZones, tzin);
    int zone = 0x7fffffff;
    for (int i = 0; z && i < z->n; i++) if (z->when[i] <= local) zone = z->value[i];
    return zone;
}

/* All changes of zone and type from the first entry to endYear, in UT; -1 if a table is missing. */
static int buildChanges(int tzin, int ttin, int endYear) {
    nChanges = 0;
    Table *z = tzin >= 12000 ? findTable(zones, nZones, tzin) : NULL;
    Table *t = ttin >= 50 ? findTable(types, nTypes, ttin) : NULL;
    if ((tzin >= 12000 && !z) || (ttin >= 50 && !t)) return -1;
    for (int i = 0; z && i < z->n; i++) addChange(z->when[i] + z->value[i] * 4 / 60, z->value[i], -1);
    for (int i = 0; t && i < t->n; i++) { int zone = zoneAt(tzin, t->when[i]); if (zone != 0x7fffffff) addChange(t->when[i] + zone * 4 / 60, -1, t->value[i]); }
    if (t && t->rule) {
        for (int y = t->rule == 1 ? 1918 : 1981; y <= endYear; y++) {
            int zone = zoneAt(tzin, minutesOf(y, 7, 1, 0, 0)), zm = zone * 4 / 60;
            if (zone == 0x7fffffff) continue;
            if (t->rule == 2) {
                addChange(minutesOf(y, 3, lastSunday(y, 3), 1, 0), -1, 1);
                addChange(minutesOf(y, y < 1996 ? 9 : 10, lastSunday(y, y < 1996 ? 9 : 10), 1, 0), -1, 0);
            } else if (y <= 1919) {
                addChange(minutesOf(y, 3, lastSunday(y, 3), 2, 0) + zm, -1, 1);
                addChange(minutesOf(y, 10, lastSunday(y, 10), 1, 0) + zm, -1, 0);
            } else if (y == 1942) {
                addChange(minutesOf(1942, 2, 9, 2, 0) + zm, -1, 2);
            } else if (y == 1945) {
                addChange(minutesOf(1945, 9, 30, 1, 0) + zm, -1, 0);
            } else if (y >= 1967) {
                int sm = y >= 2007 ? 3 : 4, sd = y >= 2007 ? nthSunday(y, 3, 2) : y >= 1987 ? nthSunday(y, 4, 1) : lastSunday(y, 4);
                if (y == 1974) { sm = 1; sd = 6; } else if (y == 1975) { sm = 2; sd = 23; }
                int em = y >= 2007 ? 11 : 10, ed = y >= 2007 ? nthSunday(y, 11, 1) : lastSunday(y, 10);
                addChange(minutesOf(y, sm, sd, 2, 0) + zm, -1, 1);
                addChange(minutesOf(y, em, ed, 1, 0) + zm, -1, 0);
            }
        }
    }
    qsort(changes, nChanges, sizeof(Change), cmpChange);
    /* carry the zone and type forward through each change */
    int zone = tzin < 12000 ? tzin : 0x7fffffff, type = tzin < 12000 ? 0 : 4;
    for (int i = 0; i < nChanges; i++) {
        if (changes[i].zone != -1) { zone = changes[i].zone; if (type == 4) type = 0; }
        if (changes[i].type != -1 && zone != 0x7fffffff) type = changes[i].type;
        changes[i].zone = zone; changes[i].type = type;
    }
    int kept = 0;
    for (int i = 0; i < nChanges; i++) {
        int y, m, d, h, mi; civilFromMinutes(changes[i].ut, &y, &m, &d, &h, &mi);
        if (y <= endYear && changes[i].zone != 0x7fffffff) changes[kept++] = changes[i];
    }
    nChanges = kept;
    return 0;
}

/* Zone and type in force at a local (wall clock) time; type 4 = local mean time. */
static int stateAt(int tzin, int ttin, long long local, int *zone, int *type) {
    int y, m, d, h, mi; civilFromMinutes(local, &y, &m, &d, &h, &mi);
    if (buildChanges(tzin, ttin, y + 1) < 0) return -1;
    *zone = tzin < 12000 ? tzin : 0x7fffffff; *type = tzin < 12000 ? 0 : 4;
    for (int i = 0; i < nChanges; i++) {
        long long wallBefore = changes[i].ut - (i > 0 ? (changes[i - 1].zone + zoneTypeOffsets[changes[i - 1].type]) : changes[i].zone) * 4 / 60;
        if (wallBefore > local) break;
        *zone = changes[i].zone; *type = changes[i].type;
    }
    return 0;
}

short ACStimechangelookupA(short month, short day, short year, short hour, short minute, short tzin, short ttin,
                           short *tzout, short *ttout, short *flagout, char *zoneName) {
    int zone, type;
    *tzout = *ttout = *flagout = 0;
    if (zoneName) zoneName[0] = 0;
    if (stateAt(tzin, ttin, minutesOf(year, month, day, hour, minute), &zone, &type) < 0) return -1;
    *tzout = (short)(zone == 0x7fffffff ? 0 : zone); *ttout = (short)type;
    if (zoneName) { if (type == 4) strcpy(zoneName, "LMT"); else GetZoneTypeAbbreviationA(zoneName, zone, type); }
    return 0;
}

short GetACSZone(short yyyy, short mm, short dd, short hh, short mins, short tzin, short ttin, float longi, float *tzone, char *zoneName) {
    int zone, type;
    if (stateAt(tzin, ttin, minutesOf(yyyy, mm, dd, hh, mins), &zone, &type) < 0) { *tzone = 0; strcpy(zoneName, "UT"); return -1; }
    if (type == 4) { *tzone = longi / 15.0f; strcpy(zoneName, "LMT"); return 0; }
    *tzone = (zone + zoneTypeOffsets[type]) / 900.0f;
    GetZoneTypeAbbreviationA(zoneName, zone, type);
    return 0;
}

static int gmtTable;
int BuildChangesTable(int tzin, int ttin, int endyear, int bGMT, int bExpandUS) {
    (void)bExpandUS;
    gmtTable = bGMT;
    return buildChanges(tzin, ttin, endyear) < 0 ? 0 : nChanges;
}

/* The ACS date integer of change i (UT, or the local wall time just before it); its standard zone and type. */
int GetChangeAtIndex(int i, int *zone, int *type) {
    if (i < 0 || i >= nChanges) { *zone = *type = 0; return 0x7fffffff; }
    *zone = changes[i].zone; *type = changes[i].type;
    if (gmtTable) return acsInteger(changes[i].ut);
    int before = i > 0 ? changes[i - 1].zone + zoneTypeOffsets[changes[i - 1].type] : changes[i].zone;
    return acsInteger(changes[i].ut - before * 4 / 60);
}
