/* Stand-in for the native client library CDRPull.dll and for the BCM that it pulls CDR files
   from; neither can be had here. No network is used: the BCM at address A is the folder A under
   the folder that CDRPULL_BCM_ROOT names (the current directory when it is unset), holding
   users ("name password" a line), cdr/ (the CDR files that wait) and stats (the statistics block
   that this stand-in writes). Codes are CdrPullResult's. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

enum { NO_ERROR = 0, NO_RESPONSE_FROM_FAR_END = 1, ACCESS_DENIED = 2, NOT_READY = 3,
	ERROR_IN_TRANSFER_FTP = 4, ERROR_LOGGING_RESULTS = 5, FTP_FOLDER_MISSING = 11,
	NO_IP_ADDRESS = 12, BAD_PARAMETER = 21 };

typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;

typedef struct {
	char mrSuccessTime[128], mrFailureTime[128], mrFailReason[128];
	uint32_t numSuccesses, numFailures, largestFile, smallestFile, avgTransferSize,
		totalNumFilesTransferred;
	char padding[104];
} CDRPullStatistics;

typedef int (*CALLBACKFTPTRANSFER)(const char *transferingFileName, uint32_t transferredFileSize,
	uint32_t transferredSizeInFile, uint32_t totalTransferredSize, uint32_t transferredSizeInTotal,
	void *applicationData);

static int debug;
/* What the last prepare call chose: the BCM folder and the names of its files in cdr/. */
static char preparedBcm[4096];
static char **prepared;
static int preparedCount;

static int done(const char *call, int rc)
{
	if (debug)
		fprintf(stderr, "%s: %d\n", call, rc);
	return rc;
}

/* Finds the BCM folder for ipAddress and checks the account against its users file. */
static int login(const char *ipAddress, const char *userID, const char *password, char *bcm)
{
	const char *root = getenv("CDRPULL_BCM_ROOT");
	char path[4200], line[512], name[256], pass[256];
	struct stat st;
	FILE *users;
	int rc = ACCESS_DENIED;

	if (!ipAddress || !*ipAddress)
		return NO_IP_ADDRESS;
	snprintf(bcm, 4096, "%s/%s", root && *root ? root : ".", ipAddress);
	if (stat(bcm, &st) || !S_ISDIR(st.st_mode))
		return NO_RESPONSE_FROM_FAR_END;
	snprintf(path, sizeof path, "%s/users", bcm);
	if (!(users = fopen(path, "r")))
		return ACCESS_DENIED;
	while (rc && fgets(line, sizeof line, users))
		if (sscanf(line, "%255s %255s", name, pass) == 2 && !strcmp(name, userID ? userID : "")
			&& !strcmp(pass, password ? password : ""))
			rc = NO_ERROR;
	fclose(users);
	return rc;
}

static void clearPrepared(void)
{
	while (preparedCount)
		free(prepared[--preparedCount]);
	preparedBcm[0] = '\0';
}

static void readStats(const char *bcm, CDRPullStatistics *stats)
{
	char path[4200];
	FILE *f;

	memset(stats, 0, sizeof *stats);
	snprintf(path, sizeof path, "%s/stats", bcm);
	if ((f = fopen(path, "rb"))) {
		if (fread(stats, sizeof *stats, 1, f) != 1)
			memset(stats, 0, sizeof *stats);
		fclose(f);
	}
}

static int writeStats(const char *bcm, const CDRPullStatistics *stats)
{
	char path[4200];
	size_t written;
	FILE *f;

	snprintf(path, sizeof path, "%s/stats", bcm);
	if (!(f = fopen(path, "wb")))
		return ERROR_LOGGING_RESULTS;
	written = fwrite(stats, sizeof *stats, 1, f);
	return !fclose(f) && written == 1 ? NO_ERROR : ERROR_LOGGING_RESULTS;
}

/* Prepares the files of cdr/, only those last written from start to stop where they are given. */
static int prepare(const char *call, const char *ipAddress, const char *userID,
	const char *password, const FILETIME *start, const FILETIME *stop, uint32_t *pullTransferSize)
{
	char bcm[4096], path[8400];
	struct dirent *entry;
	struct stat st;
	DIR *cdr;
	int rc = login(ipAddress, userID, password, bcm);

	if (rc)
		return done(call, rc);
	snprintf(path, sizeof path, "%s/cdr", bcm);
	if (!(cdr = opendir(path)))
		return done(call, FTP_FOLDER_MISSING);
	clearPrepared();
	strcpy(preparedBcm, bcm);
	*pullTransferSize = 0;
	while ((entry = readdir(cdr))) {
		snprintf(path, sizeof path, "%s/cdr/%s", bcm, entry->d_name);
		if (stat(path, &st) || !S_ISREG(st.st_mode))
			continue;
		if (start) {
			/* 100-nanosecond ticks since 1601-01-01 UTC, as a FILETIME counts them. */
			uint64_t written = ((uint64_t)st.st_mtim.tv_sec + 11644473600ULL) * 10000000ULL
				+ st.st_mtim.tv_nsec / 100;
			if (written < ((uint64_t)start->dwHighDateTime << 32 | start->dwLowDateTime)
				|| written > ((uint64_t)stop->dwHighDateTime << 32 | stop->dwLowDateTime))
				continue;
		}
		prepared = realloc(prepared, (preparedCount + 1) * sizeof *prepared);
		prepared[preparedCount++] = strdup(entry->d_name);
		*pullTransferSize += (uint32_t)st.st_size;
	}
	closedir(cdr);
	return done(call, NO_ERROR);
}

int CDRPull_PrepareBCM(const char *ipAddress, const char *userID, const char *password,
	uint8_t deleteWhenDone, uint8_t zipBeforeTransfer, uint32_t *pullTransferSize)
{
	return prepare(__func__, ipAddress, userID, password, NULL, NULL, pullTransferSize);
}

int CDRPull_RangePrepareBCM(const char *ipAddress, const char *userID, const char *password,
	uint8_t deleteWhenDone, uint8_t zipBeforeTransfer, FILETIME startTime, FILETIME stopTime,
	uint32_t *pullTransferSize)
{
	return prepare(__func__, ipAddress, userID, password, &startTime, &stopTime, pullTransferSize);
}

int CDRPull_GetFiles(const char *ipAddress, const char *userID, const char *password,
	const char *destinationFolder, uint32_t totalTransferSize,
	CALLBACKFTPTRANSFER callbackFtpTransfer, void *applicationData)
{
	char bcm[4096], from[8400], to[8400], block[4096];
	uint32_t inAll = 0, inFile;
	CDRPullStatistics stats;
	struct stat st;
	FILE *in, *out;
	size_t n;
	int i, rc = login(ipAddress, userID, password, bcm);

	if (!rc && strcmp(bcm, preparedBcm))
		rc = NOT_READY;
	if (!rc && (!destinationFolder || stat(destinationFolder, &st) || !S_ISDIR(st.st_mode)))
		rc = BAD_PARAMETER;
	if (rc)
		return done(__func__, rc);
	readStats(bcm, &stats);
	for (i = 0; i < preparedCount; i++) {
		snprintf(from, sizeof from, "%s/cdr/%s", bcm, prepared[i]);
		snprintf(to, sizeof to, "%s/%s", destinationFolder, prepared[i]);
		in = fopen(from, "rb");
		out = fopen(to, "wb");
		inFile = 0;
		if (!in || !out || fstat(fileno(in), &st))
			rc = ERROR_IN_TRANSFER_FTP;
		while (!rc && (n = fread(block, 1, sizeof block, in)) > 0) {
			if (fwrite(block, 1, n, out) != n)
				rc = ERROR_IN_TRANSFER_FTP;
			inFile += n;
			inAll += n;
			if (callbackFtpTransfer)
				callbackFtpTransfer(prepared[i], (uint32_t)st.st_size, inFile, totalTransferSize,
					inAll, applicationData);
		}
		if ((in && ferror(in)) | (out && fclose(out)))
			rc = ERROR_IN_TRANSFER_FTP;
		if (in)
			fclose(in);
		if (rc)
			break;
		stats.totalNumFilesTransferred++;
		if (inFile > stats.largestFile)
			stats.largestFile = inFile;
		if (stats.totalNumFilesTransferred == 1 || inFile < stats.smallestFile)
			stats.smallestFile = inFile;
		stats.avgTransferSize = (uint32_t)(((uint64_t)stats.avgTransferSize
			* (stats.totalNumFilesTransferred - 1) + inFile) / stats.totalNumFilesTransferred);
	}
	if (writeStats(bcm, &stats) && !rc)
		rc = ERROR_LOGGING_RESULTS;
	return done(__func__, rc);
}

int CDRPull_Finish(const char *ipAddress, const char *userID, const char *password,
	int returnCode, const char *message)
{
	char bcm[4096], now[128];
	CDRPullStatistics stats;
	time_t t = time(NULL);
	int rc = login(ipAddress, userID, password, bcm);

	if (rc)
		return done(__func__, rc);
	readStats(bcm, &stats);
	strftime(now, sizeof now, "%Y-%m-%d %H:%M:%S", localtime(&t));
	if (returnCode == NO_ERROR) {
		stats.numSuccesses++;
		strcpy(stats.mrSuccessTime, now);
	} else {
		stats.numFailures++;
		strcpy(stats.mrFailureTime, now);
		if (message && *message)
			snprintf(stats.mrFailReason, sizeof stats.mrFailReason, "%s", message);
		else
			snprintf(stats.mrFailReason, sizeof stats.mrFailReason, "%d", returnCode);
	}
	clearPrepared();
	return done(__func__, writeStats(bcm, &stats) ? ERROR_LOGGING_RESULTS : NO_ERROR);
}

int CDRPull_GetStatistics(const char *ipAddress, const char *userID, const char *password,
	CDRPullStatistics *statistics)
{
	char bcm[4096];
	int rc = login(ipAddress, userID, password, bcm);

	if (!rc)
		readStats(bcm, statistics);
	return done(__func__, rc);
}

int CDRPull_Debug(int changeTo)
{
	debug = changeTo;
	return done(__func__, NO_ERROR);
}
