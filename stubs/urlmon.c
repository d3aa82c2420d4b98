/* A stand-in for the Windows urlmon.dll: CoInternetGetSession returns the session that the
   browser stand-in handed over with SetInternetSession, and E_FAIL while it has none. */
#include <stdint.h>

typedef struct { void *QueryInterface; unsigned (*AddRef)(void *self); } IUnknownVtbl;
static void *session;

void SetInternetSession(void *pSession) { session = pSession; }

int32_t CoInternetGetSession(uint32_t dwSessionMode, void **ppSession, uint32_t dwReserved) {
  if (!session) return (int32_t)0x80004005; /* E_FAIL */
  (*(IUnknownVtbl **)session)->AddRef(session);
  *ppSession = session;
  return 0;
}
