#!/bin/sh
# Stand-in for what regsvr32 does on Windows: registers an IFilter library for a file extension
# in Mono's registry under $MONO_REGISTRY_PATH. The filter's CLSID serves as the persistent
# handler's CLSID too. Usage: register.sh <.ext> <{filter CLSID}> <library path>
set -e
write()
{
    key="$MONO_REGISTRY_PATH/ClassesRoot/$(echo "$1" | tr A-Z a-z)"
    mkdir -p "$key"
    printf '<values>\n<value name="" type="string">%s</value>\n</values>\n' "$2" > "$key/values.xml"
}
write "$1/PersistentHandler" "$2"
write "CLSID/$2/PersistentAddinsRegistered/{89BCB740-6119-101A-BCB7-00DD010655AF}" "$2"
write "CLSID/$2/InprocServer32" "$3"
