/* Stand-in for shfolder.dll, built to libshfolder.so: SHGetFolderPath knows only the all-users desktop
   (CSIDL_COMMON_DESKTOPDIRECTORY), which Windows derives from %PUBLIC%. Mono passes the path buffer as UTF-8. */
#include <stdio.h>
#include <stdlib.h>

#define CSIDL_COMMON_DESKTOPDIRECTORY 0x0019
#define MAX_PATH 260
#define E_FAIL ((int)0x80004005)

int SHGetFolderPath(void *owner, int folder, void *token, int flags, char *path)
{
	const char *public_dir = getenv("PUBLIC");
	path[0] = 0;
	if (folder != CSIDL_COMMON_DESKTOPDIRECTORY || !public_dir)
	{
		return E_FAIL;
	}
	snprintf(path, MAX_PATH, "%s/Desktop", public_dir);
	return 0;
}
