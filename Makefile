# make        builds the stand-ins in stubs/ and every project
# make test   builds, then runs the tests under Mono and Xvfb
# make start  builds, then starts SoundLoader with the exchange stand-in on COM2 beside it
NUGET_PACKAGES ?= $(HOME)/.nuget/packages
RUNNER = $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
OUT = SoundLoader/bin/Debug/net48
export MONO_IOMAP = all

build: stubs/libkernel32.so stubs/libwinmm.so stubs/ats
	dotnet build SoundLoader.sln

stubs/lib%.so: stubs/%.c
	gcc -shared -fPIC -O2 -Wall -o $@ $<

stubs/ats: stubs/ats.c
	gcc -O2 -Wall -o $@ $<

test: build
	xvfb-run -a mono $(RUNNER) tests/bin/Debug/net48/Tests.dll -parallel none -noshadow

start: build
	cd $(OUT) && { $(CURDIR)/stubs/ats COM2 & ATS=$$!; mono SoundLoader.exe; kill $$ATS; }

.PHONY: build test start
