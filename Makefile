# Builds the Windows API stand-ins, the program and its native bundle; `make test` runs the tests.
STUBS = stubs/bin/libkernel32.so stubs/bin/libuser32.so \
	$(addprefix stubs/bin/,$(addsuffix .exe,HydraDownloaderUI HydraCompanySetting fdpredeploy HydraDeployUI twCreateShortCut))
EXE = src/bin/Release/net48/AldeTo.exe

all: $(STUBS) bin/AldeTo

stubs/bin/lib%.so: stubs/%.c
	mkdir -p stubs/bin
	cc -shared -fPIC -O2 -Wall -o $@ $<

$(EXE): $(wildcard src/*.cs src/*.csproj)
	dotnet build -c Release src/AldeTo.csproj

stubs/bin/%.exe: stubs/hydratool.c
	mkdir -p stubs/bin
	cc -O2 -Wall -o $@ $<

bin/AldeTo: $(EXE)
	mkdir -p bin
	mkbundle --simple $(EXE) -o $@ --machine-config /etc/mono/4.5/machine.config --no-config

test: all
	LD_LIBRARY_PATH=$(CURDIR)/stubs/bin dotnet test tests/AldeTo.Tests.csproj

.PHONY: all test
