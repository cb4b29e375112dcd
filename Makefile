bin/StateHost.exe: src/*.cs
	mkdir -p bin
	mcs -out:$@ -r:Mono.Posix -r:System.Runtime.Remoting src/*.cs

check: bin/StateHost.exe
	bash tests/run

.PHONY: check
