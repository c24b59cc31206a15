#!/usr/bin/env bash
# Builds the Java stand-ins (game, authlib-injector agent, NeoForge installer) into out/.
set -euo pipefail
cd "$(dirname "$0")"

rm -rf out
mkdir -p out/classes/game out/classes/agent out/classes/installer

javac --release 17 -d out/classes/game $(find src/game -name '*.java')
javac --release 17 -d out/classes/agent $(find src/agent -name '*.java')
javac --release 17 -d out/classes/installer $(find src/installer -name '*.java')

printf 'Premain-Class: moe.yushi.authlibinjector.Premain\n' > out/agent.mf

jar --create --date=2024-01-01T00:00:00Z --file out/client-1.21.1.jar --main-class net.minecraft.client.main.Main -C out/classes/game .
jar --create --date=2024-01-01T00:00:00Z --file out/authlib-injector-1.2.8.jar --manifest out/agent.mf -C out/classes/agent .
jar --create --date=2024-01-01T00:00:00Z --file out/neoforge-installer-21.1.242.jar --main-class net.neoforged.installer.Installer -C out/classes/installer .

for j in client-1.21.1.jar authlib-injector-1.2.8.jar neoforge-installer-21.1.242.jar; do
    echo "$PWD/out/$j"
done
