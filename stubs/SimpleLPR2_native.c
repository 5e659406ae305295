/* Stand-in for the native recognition engine SimpleLPR2_native.dll, which does not exist on
   Linux. It exports the functions that src/Shimmy.cs binds, one for each delegate type there,
   and keeps the engine's handles, errors and country weights itself. Reading plates is handed
   on to Tesseract: each text line it finds in the image is one candidate. The engine's licence
   check is stood in for too: every product key is refused. */

#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <tesseract/capi.h>
#include <leptonica/allheaders.h>

typedef uint16_t wchar16;

enum { ERR_ARGUMENT = 1, ERR_INDEX, ERR_COUNTRY, ERR_FILE, ERR_KEY, ERR_RECOGNIZER };

#define NCOUNTRIES 6
static const wchar16 gCodes[NCOUNTRIES][3] = {
	{ 'D', 'E', 0 }, { 'E', 'S', 0 }, { 'F', 'R', 0 }, { 'G', 'B', 0 }, { 'I', 'T', 0 }, { 'N', 'L', 0 }
};

/* Every handle starts with this header. */
typedef struct Obj { int refs; void (*destroy)(struct Obj *); } Obj;

typedef struct { Obj o; uint32_t code; wchar16 *desc; } Error;

typedef struct { float weights[NCOUNTRIES]; float realized[NCOUNTRIES]; } Countries;

typedef struct { Obj o; pthread_mutex_t lock; Error *last; Countries c; } Engine;

typedef struct { Obj o; Engine *eng; Countries c; TessBaseAPI *api; } Processor;

/* Mirrors Shimmy.SIMPLELPR_Element. */
typedef struct { float fConfidence; int32_t left, top, width, height; wchar16 glyph; } Element;

typedef struct { Obj o; Engine *eng; wchar16 *text; wchar16 country[3]; float confidence; int32_t bright; uint32_t n; Element *el; } Candidate;

typedef struct { Obj o; Engine *eng; uint32_t n; Candidate **c; } Candidates;

typedef struct { uint32_t A, B, C, D; } VersionNumber;

void SIMPLELPR_ReferenceCounted_addRef(void *hObj)
{
	__atomic_add_fetch(&((Obj *)hObj)->refs, 1, __ATOMIC_SEQ_CST);
}

void SIMPLELPR_ReferenceCounted_release(void *hObj)
{
	Obj *o = hObj;
	if (o && __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST) == 0)
		o->destroy(o);
}

static void *obj_new(size_t size, void (*destroy)(Obj *))
{
	Obj *o = calloc(1, size);
	o->refs = 1;
	o->destroy = destroy;
	return o;
}

/* UTF-8 to UTF-16, NUL-terminated. */
static wchar16 *to16(const char *s)
{
	size_t n = strlen(s), i = 0, k = 0;
	wchar16 *w = malloc((n + 1) * sizeof(wchar16));
	while (i < n) {
		unsigned c = (unsigned char)s[i++];
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more)
			c &= 0x3F >> more;
		for (; more > 0 && i < n; more--)
			c = (c << 6) | ((unsigned char)s[i++] & 0x3F);
		if (c >= 0x10000) {
			c -= 0x10000;
			w[k++] = 0xD800 | (c >> 10);
			w[k++] = 0xDC00 | (c & 0x3FF);
		} else {
			w[k++] = c;
		}
	}
	w[k] = 0;
	return w;
}

/* UTF-16 to UTF-8; a NULL string gives an empty one. */
static char *to8(const wchar16 *w)
{
	size_t n = 0, i, k = 0;
	while (w && w[n])
		n++;
	char *s = malloc(n * 3 + 1);
	for (i = 0; i < n; i++) {
		unsigned c = w[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
		if (c < 0x80) {
			s[k++] = c;
		} else if (c < 0x800) {
			s[k++] = 0xC0 | (c >> 6);
			s[k++] = 0x80 | (c & 0x3F);
		} else if (c < 0x10000) {
			s[k++] = 0xE0 | (c >> 12);
			s[k++] = 0x80 | ((c >> 6) & 0x3F);
			s[k++] = 0x80 | (c & 0x3F);
		} else {
			s[k++] = 0xF0 | (c >> 18);
			s[k++] = 0x80 | ((c >> 12) & 0x3F);
			s[k++] = 0x80 | ((c >> 6) & 0x3F);
			s[k++] = 0x80 | (c & 0x3F);
		}
	}
	s[k] = 0;
	return s;
}

static void error_destroy(Obj *o)
{
	free(((Error *)o)->desc);
	free(o);
}

/* Stores a new error in the engine, replacing the one before. */
static void fail(Engine *eng, uint32_t code, const char *fmt, ...)
{
	char buf[1024];
	va_list ap;
	va_start(ap, fmt);
	vsnprintf(buf, sizeof(buf), fmt, ap);
	va_end(ap);

	Error *err = obj_new(sizeof(Error), error_destroy);
	err->code = code;
	err->desc = to16(buf);

	pthread_mutex_lock(&eng->lock);
	Error *old = eng->last;
	eng->last = err;
	pthread_mutex_unlock(&eng->lock);
	SIMPLELPR_ReferenceCounted_release(old);
}

uint32_t SIMPLELPR_ErrorInfo_errorCode_get(void *hErrInfo)
{
	return ((Error *)hErrInfo)->code;
}

const wchar16 *SIMPLELPR_ErrorInfo_description_get(void *hErrInfo)
{
	return ((Error *)hErrInfo)->desc;
}

void *SIMPLELPR_lastError_get(void *hEngine, uint32_t bClear)
{
	Engine *eng = hEngine;
	pthread_mutex_lock(&eng->lock);
	Error *err = eng->last;
	if (bClear)
		eng->last = NULL; /* the engine's reference goes to the caller */
	else if (err)
		SIMPLELPR_ReferenceCounted_addRef(err);
	pthread_mutex_unlock(&eng->lock);
	return err;
}

/* Country weights, shared by the engine and processor calls. */

static int country_index(Engine *eng, const wchar16 *code)
{
	int i;
	for (i = 0; i < NCOUNTRIES; i++) {
		if (code && code[0] == gCodes[i][0] && code[1] == gCodes[i][1] && code[2] == 0)
			return i;
	}
	char *s = to8(code);
	fail(eng, ERR_COUNTRY, "Unknown country code '%s'", s);
	free(s);
	return -1;
}

static int check_index(Engine *eng, uint32_t id)
{
	if (id < NCOUNTRIES)
		return 1;
	fail(eng, ERR_INDEX, "Country index %u is out of range, there are %d countries", id, NCOUNTRIES);
	return 0;
}

static int32_t code_get(Engine *eng, uint32_t id, const wchar16 **ppcwsCode)
{
	if (!check_index(eng, id))
		return 0;
	*ppcwsCode = gCodes[id];
	return 1;
}

static int32_t weight_get(Countries *c, int i, float *pfWeight)
{
	if (i < 0)
		return 0;
	*pfWeight = c->weights[i];
	return 1;
}

static int32_t weight_set(Countries *c, int i, float fWeight)
{
	if (i < 0)
		return 0;
	c->weights[i] = fWeight;
	return 1;
}

static int id_of(Engine *eng, uint32_t id)
{
	return check_index(eng, id) ? (int)id : -1;
}

static int32_t realize(Countries *c)
{
	memcpy(c->realized, c->weights, sizeof(c->weights));
	return 1;
}

uint32_t SIMPLELPR_numSupportedCountries_get(void *hEngine)
{
	return NCOUNTRIES;
}

int32_t SIMPLELPR_countryCode_get(void *hEngine, uint32_t id, const wchar16 **ppcwsCode)
{
	return code_get(hEngine, id, ppcwsCode);
}

int32_t SIMPLELPR_countryFromIdWeight_get(void *hEngine, uint32_t id, float *pfWeight)
{
	Engine *eng = hEngine;
	return weight_get(&eng->c, id_of(eng, id), pfWeight);
}

int32_t SIMPLELPR_countryFromStringWeight_get(void *hEngine, const wchar16 *id, float *pfWeight)
{
	Engine *eng = hEngine;
	return weight_get(&eng->c, country_index(eng, id), pfWeight);
}

int32_t SIMPLELPR_countryFromIdWeight_set(void *hEngine, uint32_t id, float fWeight)
{
	Engine *eng = hEngine;
	return weight_set(&eng->c, id_of(eng, id), fWeight);
}

int32_t SIMPLELPR_countryFromStringWeight_set(void *hEngine, const wchar16 *id, float fWeight)
{
	Engine *eng = hEngine;
	return weight_set(&eng->c, country_index(eng, id), fWeight);
}

int32_t SIMPLELPR_realizeCountryWeights(void *hEngine)
{
	return realize(&((Engine *)hEngine)->c);
}

uint32_t SIMPLELPR_Processor_numSupportedCountries_get(void *hProcessor)
{
	return NCOUNTRIES;
}

int32_t SIMPLELPR_Processor_countryCode_get(void *hProcessor, uint32_t id, const wchar16 **ppcwsCode)
{
	return code_get(((Processor *)hProcessor)->eng, id, ppcwsCode);
}

int32_t SIMPLELPR_Processor_countryFromIdWeight_get(void *hProcessor, uint32_t id, float *pfWeight)
{
	Processor *p = hProcessor;
	return weight_get(&p->c, id_of(p->eng, id), pfWeight);
}

int32_t SIMPLELPR_Processor_countryFromStringWeight_get(void *hProcessor, const wchar16 *id, float *pfWeight)
{
	Processor *p = hProcessor;
	return weight_get(&p->c, country_index(p->eng, id), pfWeight);
}

int32_t SIMPLELPR_Processor_countryFromIdWeight_set(void *hProcessor, uint32_t id, float fWeight)
{
	Processor *p = hProcessor;
	return weight_set(&p->c, id_of(p->eng, id), fWeight);
}

int32_t SIMPLELPR_Processor_countryFromStringWeight_set(void *hProcessor, const wchar16 *id, float fWeight)
{
	Processor *p = hProcessor;
	return weight_set(&p->c, country_index(p->eng, id), fWeight);
}

int32_t SIMPLELPR_Processor_realizeCountryWeights(void *hProcessor)
{
	return realize(&((Processor *)hProcessor)->c);
}

/* Candidates */

static void candidate_destroy(Obj *o)
{
	Candidate *cd = (Candidate *)o;
	SIMPLELPR_ReferenceCounted_release(cd->eng);
	free(cd->text);
	free(cd->el);
	free(cd);
}

static void candidates_destroy(Obj *o)
{
	Candidates *cds = (Candidates *)o;
	uint32_t i;
	for (i = 0; i < cds->n; i++)
		SIMPLELPR_ReferenceCounted_release(cds->c[i]);
	SIMPLELPR_ReferenceCounted_release(cds->eng);
	free(cds->c);
	free(cds);
}

const wchar16 *SIMPLELPR_Candidate_text_get(void *hCandidate)
{
	return ((Candidate *)hCandidate)->text;
}

const wchar16 *SIMPLELPR_Candidate_country_get(void *hCandidate)
{
	return ((Candidate *)hCandidate)->country;
}

float SIMPLELPR_Candidate_confidence_get(void *hCandidate)
{
	return ((Candidate *)hCandidate)->confidence;
}

int32_t SIMPLELPR_Candidate_brightBackground_get(void *hCandidate)
{
	return ((Candidate *)hCandidate)->bright;
}

uint32_t SIMPLELPR_Candidate_numElements_get(void *hCandidate)
{
	return ((Candidate *)hCandidate)->n;
}

int32_t SIMPLELPR_Candidate_element_get(void *hCandidate, uint32_t id, Element *pElem)
{
	Candidate *cd = hCandidate;
	if (id >= cd->n) {
		fail(cd->eng, ERR_INDEX, "Element index %u is out of range, the candidate has %u elements", id, cd->n);
		return 0;
	}
	*pElem = cd->el[id];
	return 1;
}

uint32_t SIMPLELPR_Candidates_numCandidates_get(void *hCandidates)
{
	return ((Candidates *)hCandidates)->n;
}

void *SIMPLELPR_Candidates_candidate_get(void *hCandidates, uint32_t id)
{
	Candidates *cds = hCandidates;
	if (id >= cds->n) {
		fail(cds->eng, ERR_INDEX, "Candidate index %u is out of range, there are %u candidates", id, cds->n);
		return NULL;
	}
	SIMPLELPR_ReferenceCounted_addRef(cds->c[id]);
	return cds->c[id];
}

/* Fills in a line's text, confidence, background and country, and adds it to cds; a line with
   no element is dropped. */
static void finish_line(Processor *p, Candidates *cds, Candidate *cd, const uint8_t *grey, uint32_t width, uint32_t height)
{
	uint32_t i;
	int best = -1, x, y, grow, x0, y0, x1, y1;
	float bestWeight = 0, sum = 0;
	int32_t left = INT32_MAX, top = INT32_MAX, right = 0, bottom = 0;
	double grey_sum = 0, count = 0;

	if (cd->n == 0) {
		candidate_destroy(&cd->o);
		return;
	}
	cd->text = malloc((cd->n + 1) * sizeof(wchar16));
	for (i = 0; i < cd->n; i++) {
		Element *e = &cd->el[i];
		cd->text[i] = e->glyph;
		sum += e->fConfidence;
		if (e->left < left) left = e->left;
		if (e->top < top) top = e->top;
		if (e->left + e->width > right) right = e->left + e->width;
		if (e->top + e->height > bottom) bottom = e->top + e->height;
	}
	cd->text[cd->n] = 0;
	cd->confidence = sum / cd->n;

	/* The background is judged from the pixels around the line: its box grown by a quarter of its
	   height on every side, clipped to the image, less the box itself. */
	grow = (bottom - top) / 4;
	x0 = left - grow > 0 ? left - grow : 0;
	y0 = top - grow > 0 ? top - grow : 0;
	x1 = right + grow < (int)width ? right + grow : (int)width;
	y1 = bottom + grow < (int)height ? bottom + grow : (int)height;
	for (y = y0; y < y1; y++) {
		for (x = x0; x < x1; x++) {
			if (y < top || y >= bottom || x < left || x >= right) {
				grey_sum += grey[(size_t)y * width + x];
				count++;
			}
		}
	}
	cd->bright = (count > 0 && grey_sum / count > 127) ? 1 : 0;

	for (i = 0; i < NCOUNTRIES; i++) {
		if (p->c.realized[i] > bestWeight) {
			bestWeight = p->c.realized[i];
			best = i;
		}
	}
	if (best >= 0)
		memcpy(cd->country, gCodes[best], sizeof(cd->country));

	cds->c = realloc(cds->c, (cds->n + 1) * sizeof(Candidate *));
	cds->c[cds->n++] = cd;
}

static Candidate *new_line(Engine *eng)
{
	Candidate *cd = obj_new(sizeof(Candidate), candidate_destroy);
	SIMPLELPR_ReferenceCounted_addRef(eng);
	cd->eng = eng;
	return cd;
}

/* Reads the text lines of an 8-bit grey image, rows width bytes apart; takes grey over. */
static void *analyze_grey(Processor *p, uint8_t *grey, uint32_t width, uint32_t height, uint32_t maxCharHeight)
{
	Candidates *cds = NULL;
	Candidate *cd = NULL;
	TessResultIterator *it;

	TessBaseAPISetImage(p->api, grey, width, height, 1, width);
	TessBaseAPISetSourceResolution(p->api, 70);
	if (TessBaseAPIRecognize(p->api, NULL) != 0) {
		fail(p->eng, ERR_RECOGNIZER, "Tesseract could not recognize the image");
		free(grey);
		return NULL;
	}

	cds = obj_new(sizeof(Candidates), candidates_destroy);
	SIMPLELPR_ReferenceCounted_addRef(p->eng);
	cds->eng = p->eng;

	it = TessBaseAPIGetIterator(p->api);
	if (it) {
		TessPageIterator *pit = TessResultIteratorGetPageIterator(it);
		do {
			char *sym = TessResultIteratorGetUTF8Text(it, RIL_SYMBOL);
			int l, t, r, b;
			if (!sym)
				continue;
			if (!cd || TessPageIteratorIsAtBeginningOf(pit, RIL_TEXTLINE)) {
				if (cd)
					finish_line(p, cds, cd, grey, width, height);
				cd = new_line(p->eng);
			}
			if (TessPageIteratorBoundingBox(pit, RIL_SYMBOL, &l, &t, &r, &b) && (uint32_t)(b - t) <= maxCharHeight) {
				wchar16 *g = to16(sym);
				Element e = { TessResultIteratorConfidence(it, RIL_SYMBOL) / 100.0f, l, t, r - l, b - t, g[0] };
				cd->el = realloc(cd->el, (cd->n + 1) * sizeof(Element));
				cd->el[cd->n++] = e;
				free(g);
			}
			TessDeleteText(sym);
		} while (TessResultIteratorNext(it, RIL_SYMBOL));
		if (cd)
			finish_line(p, cds, cd, grey, width, height);
		TessResultIteratorDelete(it);
	}
	TessBaseAPIClear(p->api);
	free(grey);
	return cds;
}

/* Makes grey = w0*c0 + w1*c1 + w2*c2 from the first three of each pixel's channels, or copies
   the one channel, into rows width bytes apart. */
static void *analyze_buffer(void *hProcessor, const uint8_t *data, uint32_t widthStep, uint32_t width, uint32_t height,
	uint32_t maxCharHeight, int channels, float w0, float w1, float w2)
{
	Processor *p = hProcessor;
	uint32_t x, y;
	uint8_t *grey;

	if (!data || width == 0 || height == 0) {
		fail(p->eng, ERR_ARGUMENT, "Invalid image buffer: %s", data ? "zero width or height" : "null data");
		return NULL;
	}
	grey = malloc((size_t)width * height);
	for (y = 0; y < height; y++) {
		const uint8_t *row = data + (size_t)y * widthStep;
		for (x = 0; x < width; x++) {
			const uint8_t *px = row + (size_t)x * channels;
			float v = channels == 1 ? px[0] : w0 * px[0] + w1 * px[1] + w2 * px[2];
			grey[(size_t)y * width + x] = v <= 0 ? 0 : v >= 255 ? 255 : (uint8_t)(v + 0.5f);
		}
	}
	return analyze_grey(p, grey, width, height, maxCharHeight);
}

void *SIMPLELPR_Processor_analyzeBuffer(void *hProcessor, const void *pcvImgData, uint32_t widthStep, uint32_t width,
	uint32_t height, uint32_t maxCharHeight)
{
	return analyze_buffer(hProcessor, pcvImgData, widthStep, width, height, maxCharHeight, 1, 0, 0, 0);
}

void *SIMPLELPR_Processor_analyzeBuffer_C3(void *hProcessor, const void *pcvImgData, uint32_t widthStep, uint32_t width,
	uint32_t height, uint32_t maxCharHeight, float fWeight0, float fWeight1, float fWeight2)
{
	return analyze_buffer(hProcessor, pcvImgData, widthStep, width, height, maxCharHeight, 3, fWeight0, fWeight1, fWeight2);
}

void *SIMPLELPR_Processor_analyzeBuffer_C4(void *hProcessor, const void *pcvImgData, uint32_t widthStep, uint32_t width,
	uint32_t height, uint32_t maxCharHeight, float fWeight0, float fWeight1, float fWeight2)
{
	return analyze_buffer(hProcessor, pcvImgData, widthStep, width, height, maxCharHeight, 4, fWeight0, fWeight1, fWeight2);
}

void *SIMPLELPR_Processor_analyzeFile(void *hProcessor, const wchar16 *pcwsImgPath, uint32_t maxCharHeight)
{
	Processor *p = hProcessor;
	char *path = to8(pcwsImgPath);
	PIX *pix = pixRead(path);
	PIX *pix8 = pix ? pixConvertTo8(pix, 0) : NULL;
	uint32_t x, y, width, height;
	uint8_t *grey;

	pixDestroy(&pix);
	if (!pix8) {
		fail(p->eng, ERR_FILE, "Unable to read the image file '%s'", path);
		free(path);
		return NULL;
	}
	free(path);
	width = pixGetWidth(pix8);
	height = pixGetHeight(pix8);
	grey = malloc((size_t)width * height);
	for (y = 0; y < height; y++) {
		l_uint32 *line = pixGetData(pix8) + (size_t)y * pixGetWpl(pix8);
		for (x = 0; x < width; x++)
			grey[(size_t)y * width + x] = GET_DATA_BYTE(line, x);
	}
	pixDestroy(&pix8);
	return analyze_grey(p, grey, width, height, maxCharHeight);
}

/* Engine and processors */

static void processor_destroy(Obj *o)
{
	Processor *p = (Processor *)o;
	TessBaseAPIEnd(p->api);
	TessBaseAPIDelete(p->api);
	SIMPLELPR_ReferenceCounted_release(p->eng);
	free(p);
}

void *SIMPLELPR_createProcessor(void *hEngine)
{
	Engine *eng = hEngine;
	TessBaseAPI *api = TessBaseAPICreate();

	if (TessBaseAPIInit3(api, NULL, "eng") != 0) {
		TessBaseAPIDelete(api);
		fail(eng, ERR_RECOGNIZER, "Unable to load Tesseract's English data");
		return NULL;
	}
	TessBaseAPISetVariable(api, "tessedit_char_whitelist", "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789");

	Processor *p = obj_new(sizeof(Processor), processor_destroy);
	SIMPLELPR_ReferenceCounted_addRef(eng);
	p->eng = eng;
	p->c = eng->c;
	p->api = api;
	return p;
}

static void engine_destroy(Obj *o)
{
	Engine *eng = (Engine *)o;
	SIMPLELPR_ReferenceCounted_release(eng->last);
	pthread_mutex_destroy(&eng->lock);
	free(eng);
}

void *SIMPLELPR_Setup(void)
{
	Engine *eng = obj_new(sizeof(Engine), engine_destroy);
	int i;
	setMsgSeverity(L_SEVERITY_NONE); /* errors reach the caller through lastError_get */
	pthread_mutex_init(&eng->lock, NULL);
	for (i = 0; i < NCOUNTRIES; i++)
		eng->c.weights[i] = eng->c.realized[i] = 1;
	return eng;
}

int32_t SIMPLELPR_productKeyFromFile_set(void *hEngine, const wchar16 *productKeyPath)
{
	fail(hEngine, ERR_KEY, "The product key was refused");
	return 0;
}

int32_t SIMPLELPR_productKeyFromBuffer_set(void *hEngine, const void *key, uint32_t keySize)
{
	fail(hEngine, ERR_KEY, "The product key was refused");
	return 0;
}

/* The version of Tesseract, which does the reading. */
int32_t SIMPLELPR_versionNumber_get(void *hEngine, VersionNumber *pVersion)
{
	memset(pVersion, 0, sizeof(*pVersion));
	sscanf(TessVersion(), "%u.%u.%u.%u", &pVersion->A, &pVersion->B, &pVersion->C, &pVersion->D);
	return 1;
}
