// Stand-in for the Minecraft 1.21.1 client (the game itself can't be had here).
// Reads the launch arguments, writes <gameDir>/logs/latest.log, waits and exits
// (env MELROTEC_STAND_GAME_SECONDS: how long, default 3; MELROTEC_STAND_GAME_EXIT: exit code).
package net.minecraft.client.main;

import java.io.IOException;
import java.nio.file.Files;
import java.nio.file.Path;
import java.time.LocalTime;
import java.time.format.DateTimeFormatter;
import java.util.ArrayList;
import java.util.HashMap;
import java.util.List;
import java.util.Map;

public final class Main {
    public static void main(String[] args) throws IOException, InterruptedException {
        Map<String, String> opt = new HashMap<>();
        for (int i = 0; i + 1 < args.length; i++)
            if (args[i].startsWith("--")) opt.put(args[i].substring(2), args[++i]);

        Path gameDir = Path.of(opt.getOrDefault("gameDir", "."));
        Path logs = gameDir.resolve("logs");
        Files.createDirectories(logs);

        String t = "[" + LocalTime.now().format(DateTimeFormatter.ofPattern("HH:mm:ss")) + "] [main/INFO]: ";
        List<String> lines = new ArrayList<>();
        lines.add(t + "Setting user: " + opt.getOrDefault("username", "?") + " (uuid " + opt.getOrDefault("uuid", "?")
                + ", type " + opt.getOrDefault("userType", "?") + ")");
        lines.add(t + "Version: " + opt.getOrDefault("version", "?"));
        lines.add(t + "authlib-injector agent: " + ("true".equals(System.getProperty("authlibinjector.loaded")) ? "loaded" : "not loaded"));
        lines.add(t + "Quick play multiplayer: " + opt.getOrDefault("quickPlayMultiplayer", "none"));
        Files.write(logs.resolve("latest.log"), lines);
        lines.forEach(System.out::println);

        Thread.sleep(Long.parseLong(env("MELROTEC_STAND_GAME_SECONDS", "3")) * 1000L);
        int code = Integer.parseInt(env("MELROTEC_STAND_GAME_EXIT", "0"));
        Files.write(logs.resolve("latest.log"), List.of(t + "Stopping! exit code " + code),
                java.nio.file.StandardOpenOption.APPEND);
        System.exit(code);
    }

    private static String env(String name, String fallback) {
        String v = System.getenv(name);
        return v == null || v.isBlank() ? fallback : v.trim();
    }
}
