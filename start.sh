#!/bin/bash
# Starts the add-in the way a user meets it: registers the stand-ins where the Windows installers
# would have (Mono's registry is files), installs the add-in with the InstallUtil stand-in and opens
# the Visual Studio stand-in on the project file given, where the add-in's command opens the wizard.
# Usage: ./start.sh path/to/project.csproj   (after: dotnet build XmlSchemaAddon.slnx)
set -e
root="$(cd "$(dirname "$0")" && pwd)"
project="$(realpath "$1")"
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$HOME/.mono/registry}"

# set_value <hive folder> <key path in lower case> <name> <value>
set_value() {
    mkdir -p "$1/$2"
    printf '<values>\n<value name="%s"\ntype="string">%s</value>\n</values>\n' "$3" "$4" > "$1/$2/values.xml"
}
set_value "$HOME/.mono/registry/CurrentUser" "software/microsoft/microsoft sdks/windows" CurrentInstallFolder "$root/build/sdk/"
set_value "$HOME/.mono/registry/CurrentUser" "software/microsoft/visualstudio/9.0" VisualStudioLocation "$root/build/vs"
set_value "$MONO_REGISTRY_PATH/LocalMachine" "software/microsoft/.netframework" InstallRoot "$root/build/framework/"

mono "$root/build/installutil/InstallUtil.exe" install "$root/build/addin"
mono "$root/build/vs/VisualStudio.exe" "$project"
