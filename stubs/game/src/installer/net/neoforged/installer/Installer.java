// Stand-in for the NeoForge 21.1.242 installer: `--installClient <folder>` writes the
// neoforge-21.1.242 version JSON and a patched client jar (the vanilla 1.21.1 jar plus one entry).
package net.neoforged.installer;

import java.io.IOException;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Path;
import java.util.zip.ZipEntry;
import java.util.zip.ZipInputStream;
import java.util.zip.ZipOutputStream;

public final class Installer {
    static final String ID = "neoforge-21.1.242";
    static final String LIB = "net/neoforged/neoforge/21.1.242/neoforge-21.1.242-client.jar";

    public static void main(String[] args) throws IOException {
        if (args.length != 2 || !args[0].equals("--installClient")) {
            System.err.println("Usage: java -jar neoforge-installer-21.1.242.jar --installClient <folder>");
            System.exit(1);
        }
        Path root = Path.of(args[1]);
        Path vanilla = root.resolve("versions/1.21.1/1.21.1.jar");
        System.out.println("Installing NeoForge 21.1.242 into " + root.toAbsolutePath());
        if (!Files.isRegularFile(vanilla)) {
            System.err.println("Missing vanilla client jar: " + vanilla);
            System.exit(2);
        }

        Path patched = root.resolve("libraries").resolve(LIB);
        Files.createDirectories(patched.getParent());
        System.out.println("Patching " + vanilla);
        try (var in = new ZipInputStream(Files.newInputStream(vanilla));
             var out = new ZipOutputStream(Files.newOutputStream(patched))) {
            for (ZipEntry e; (e = in.getNextEntry()) != null; ) {
                out.putNextEntry(new ZipEntry(e.getName()));
                in.transferTo(out);
                out.closeEntry();
            }
            out.putNextEntry(new ZipEntry("neoforge.patched"));
            out.write("neoforge 21.1.242\n".getBytes(StandardCharsets.UTF_8));
            out.closeEntry();
        }

        Path json = root.resolve("versions/" + ID + "/" + ID + ".json");
        Files.createDirectories(json.getParent());
        Files.writeString(json, "{\"id\":\"" + ID + "\",\"inheritsFrom\":\"1.21.1\","
                + "\"mainClass\":\"net.minecraft.client.main.Main\","
                + "\"libraries\":[{\"name\":\"net.neoforged:neoforge:21.1.242:client\","
                + "\"downloads\":{\"artifact\":{\"path\":\"" + LIB + "\"}}}]}\n");
        System.out.println("Wrote " + json);
        System.out.println("Successfully installed client into " + root.toAbsolutePath());
    }
}
