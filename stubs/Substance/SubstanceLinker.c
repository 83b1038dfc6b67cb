/* Stand-in for substance_linker.dll, the native Substance linker that the kernel's SubstanceInterop
   (009 SubstanceInterop/SubstanceLinker.cs) calls, with the entry points the substance nodes reach. A plain
   stand-in: linker contexts and handles are handed out and every call succeeds, but a pushed archive is not
   read (no XML, no extra, no graph is reported), so the kernel finds no metadata, drops the handle and never
   links an engine. Built by the kernel's project with gcc into libsubstance_linker.so, which
   Zalrafen.Kernel.dll.config maps substance_linker.dll to. */
#include <stdint.h>
#include <stdlib.h>

#define API __attribute__((visibility("default")))

typedef struct { int unused; } Context;
typedef struct { Context *context; } Handle;

API uint32_t substanceLinkerContextInit(Context **context, uint32_t apiVersion, uint32_t targetEngineId)
{
	*context = calloc(1, sizeof(Context));
	return 0;
}

API uint32_t substanceLinkerContextRelease(Context *context) { free(context); return 0; }

API uint32_t substanceLinkerContextSetCallback(Context *context, int callbackType, void *callback) { return 0; }

API uint32_t substanceLinkerHandleInit(Handle **handle, Context *context)
{
	*handle = calloc(1, sizeof(Handle));
	(*handle)->context = context;
	return 0;
}

API uint32_t substanceLinkerHandleRelease(Handle *handle) { free(handle); return 0; }

/* The archive is accepted and not read. */
API uint32_t substanceLinkerHandlePushAssemblyMemory(Handle *handle, const void *data, uint64_t size) { return 0; }
