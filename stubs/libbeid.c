/* Stand-in for libbeid.so.2, the Belgian eID middleware's C library, and for the card it reads:
 * the card's contents come from the folder that BEID_CARD_DIR names:
 *   identity, address   key=value lines, keys named as the fields below
 *   photo.jpg           the holder's photo (at most 4096 bytes)
 *   certificates        lines "FILE STATUS LABEL": a DER certificate in the folder, its status code
 * Each call returns general code 0, or E_CARD when the folder or a file is missing. */
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef unsigned char BYTE;
typedef short BOOL;

typedef struct { long general; long system; long pcsc; BYTE cardSW[2]; BYTE rfu[6]; } BEID_Status;
typedef struct {
	short version; char cardNumber[13]; char chipNumber[33]; char validityDateBegin[11];
	char validityDateEnd[11]; char municipality[81]; char nationalNumber[12]; char name[111];
	char firstName1[96]; char firstName2[51]; char firstName3[4]; char nationality[4];
	char birthLocation[81]; char birthDate[11]; char sex[2]; char nobleCondition[51];
	long documentType; BOOL whiteCane; BOOL yellowCane; BOOL extendedMinority;
	BYTE hashPhoto[20]; BYTE rfu[6];
} BEID_ID_Data;
typedef struct {
	short version; char street[81]; char streetNumber[11]; char boxNumber[7]; char zip[5];
	char municipality[68]; char country[5]; BYTE rfu[6];
} BEID_Address;
typedef struct { BYTE *data; unsigned long length; BYTE rfu[6]; } BEID_Bytes;
typedef struct {
	BYTE certif[2048]; long certifLength; char certifLabel[257]; long certifStatus; BYTE rfu[6];
} BEID_Certif;
typedef struct {
	long usedPolicy; BEID_Certif certificates[10]; long certificatesLength; long signatureCheck; BYTE rfu[6];
} BEID_Certif_Check;

enum { OK = 0, E_CARD = 3, E_INSUFFICIENT_BUFFER = 7, E_NOT_INITIALIZED = 17 };

typedef struct { const char *key; size_t offset; size_t size; char kind; } Field;
#define TEXT(T, m) { #m, offsetof(T, m), sizeof(((T *) 0)->m), 't' }
#define NUMBER(T, m) { #m, offsetof(T, m), sizeof(((T *) 0)->m), 'n' }

static const Field id_fields[] = {
	TEXT(BEID_ID_Data, cardNumber), TEXT(BEID_ID_Data, chipNumber), TEXT(BEID_ID_Data, validityDateBegin),
	TEXT(BEID_ID_Data, validityDateEnd), TEXT(BEID_ID_Data, municipality), TEXT(BEID_ID_Data, nationalNumber),
	TEXT(BEID_ID_Data, name), TEXT(BEID_ID_Data, firstName1), TEXT(BEID_ID_Data, firstName2),
	TEXT(BEID_ID_Data, firstName3), TEXT(BEID_ID_Data, nationality), TEXT(BEID_ID_Data, birthLocation),
	TEXT(BEID_ID_Data, birthDate), TEXT(BEID_ID_Data, sex), TEXT(BEID_ID_Data, nobleCondition),
	NUMBER(BEID_ID_Data, documentType), NUMBER(BEID_ID_Data, whiteCane), NUMBER(BEID_ID_Data, yellowCane),
	NUMBER(BEID_ID_Data, extendedMinority), { NULL, 0, 0, 0 }
};
static const Field address_fields[] = {
	TEXT(BEID_Address, street), TEXT(BEID_Address, streetNumber), TEXT(BEID_Address, boxNumber),
	TEXT(BEID_Address, zip), TEXT(BEID_Address, municipality), TEXT(BEID_Address, country), { NULL, 0, 0, 0 }
};

static int initialized;

static BEID_Status status(long general)
{
	BEID_Status s;
	memset(&s, 0, sizeof s);
	s.general = general;
	return s;
}

static FILE *open_card_file(const char *name, const char *mode)
{
	char path[4096];
	const char *dir = getenv("BEID_CARD_DIR");
	if (dir == NULL)
		return NULL;
	snprintf(path, sizeof path, "%s/%s", dir, name);
	return fopen(path, mode);
}

/* Fills a structure from a file of key=value lines. */
static long read_fields(const char *name, const Field *fields, void *target, size_t size)
{
	char line[512];
	FILE *file = open_card_file(name, "r");
	if (file == NULL)
		return E_CARD;
	memset(target, 0, size);
	while (fgets(line, sizeof line, file) != NULL) {
		char *value = strchr(line, '=');
		const Field *field;
		if (value == NULL)
			continue;
		*value++ = '\0';
		value[strcspn(value, "\r\n")] = '\0';
		for (field = fields; field->key != NULL && strcmp(field->key, line) != 0; field++)
			;
		if (field->key == NULL)
			continue;
		if (field->kind == 't')
			strncpy((char *) target + field->offset, value, field->size - 1);
		else if (field->size == sizeof(long))
			*(long *) ((char *) target + field->offset) = atol(value);
		else
			*(short *) ((char *) target + field->offset) = (short) atoi(value);
	}
	fclose(file);
	return OK;
}

static long read_certificates(BEID_Certif_Check *check)
{
	char line[512], file_name[256], label[257];
	long certificate_status;
	FILE *list = open_card_file("certificates", "r");
	if (list == NULL)
		return E_CARD;
	memset(check, 0, sizeof *check);
	while (check->certificatesLength < 10 && fgets(line, sizeof line, list) != NULL) {
		BEID_Certif *certificate = &check->certificates[check->certificatesLength];
		FILE *der;
		label[0] = '\0';
		if (sscanf(line, "%255s %ld %256[^\r\n]", file_name, &certificate_status, label) < 2)
			continue;
		der = open_card_file(file_name, "rb");
		if (der == NULL) {
			fclose(list);
			return E_CARD;
		}
		certificate->certifLength = (long) fread(certificate->certif, 1, sizeof certificate->certif, der);
		fclose(der);
		certificate->certifStatus = certificate_status;
		strcpy(certificate->certifLabel, label);
		check->certificatesLength++;
	}
	fclose(list);
	return OK;
}

BEID_Status BEID_InitEx(const char *reader_name, int ocsp, int crl, int *handle, int interface_version,
		int interface_compat_version)
{
	struct stat folder;
	const char *dir = getenv("BEID_CARD_DIR");
	if (dir == NULL || stat(dir, &folder) != 0 || !S_ISDIR(folder.st_mode))
		return status(E_CARD);
	initialized = 1;
	*handle = 1;
	return status(OK);
}

BEID_Status BEID_Exit(void)
{
	initialized = 0;
	return status(OK);
}

BEID_Status BEID_GetCertificates(BEID_Certif_Check *check)
{
	return status(initialized ? read_certificates(check) : E_NOT_INITIALIZED);
}

BEID_Status BEID_GetID(BEID_ID_Data *id, BEID_Certif_Check *check)
{
	long result = initialized ? read_fields("identity", id_fields, id, sizeof *id) : E_NOT_INITIALIZED;
	return result == OK ? BEID_GetCertificates(check) : status(result);
}

BEID_Status BEID_GetAddress(BEID_Address *address, BEID_Certif_Check *check)
{
	long result = initialized ? read_fields("address", address_fields, address, sizeof *address) : E_NOT_INITIALIZED;
	return result == OK ? BEID_GetCertificates(check) : status(result);
}

BEID_Status BEID_GetPicture(BEID_Bytes *picture, BEID_Certif_Check *check)
{
	FILE *photo;
	if (!initialized)
		return status(E_NOT_INITIALIZED);
	photo = open_card_file("photo.jpg", "rb");
	if (photo == NULL)
		return status(E_CARD);
	picture->length = fread(picture->data, 1, picture->length, photo);
	if (fgetc(photo) != EOF) {
		fclose(photo);
		return status(E_INSUFFICIENT_BUFFER);
	}
	fclose(photo);
	return BEID_GetCertificates(check);
}
