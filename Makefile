# make: builds the custom actions, the stand-ins in stubs/ and the host; make test: runs the tests under Mono.
XUNIT = $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe

build:
	mkdir -p stubs/bin
	gcc -shared -fPIC -Wall -o stubs/bin/libmsi.so stubs/msi.c
	gcc -shared -fPIC -Wall -o stubs/bin/libshfolder.so stubs/shfolder.c
	dotnet build stubs/Host
	dotnet build tests

test: build
	MONO_REGISTRY_PATH=$$(mktemp -d) stubs/run $(XUNIT) tests/bin/Debug/DorveTo.Installer.Actions.Tests.dll

.PHONY: build test
