// Stand-in for the game (the client jar the launcher installs): reads the arguments it was started with, joins
// the server given by --quickPlayMultiplayer host:port (or --server/--port) with a login handshake packet,
// prints the server's answer line to stdout and <gameDir>/logs/latest.log, stays connected while it plays, and
// exits on its own.
package valvoro.game;

import java.io.*;
import java.net.*;
import java.nio.charset.StandardCharsets;
import java.nio.file.*;
import java.util.*;

public final class Game {
    static final int PROTOCOL = 775;
    /** How long the stand-in plays before it quits: VALVORO_STUB_GAME_SECONDS, 2 by default. */
    static final long PLAY_MS = 1000L * Long.parseLong(Objects.requireNonNullElse(System.getenv("VALVORO_STUB_GAME_SECONDS"), "2"));
    static PrintStream log;

    public static void main(String[] args) throws Exception {
        Map<String, String> options = new HashMap<>();
        for (int i = 0; i < args.length; i++)
            if (args[i].startsWith("--")) options.put(args[i], i + 1 < args.length && !args[i + 1].startsWith("--") ? args[++i] : "true");
        Path logs = Paths.get(options.getOrDefault("--gameDir", "."), "logs");
        Files.createDirectories(logs);
        log = new PrintStream(new FileOutputStream(logs.resolve("latest.log").toFile()), true, StandardCharsets.UTF_8);
        say("Oyun " + options.get("--version") + " açıldı: " + options.get("--username") + " (" + options.get("--uuid") + ")"
            + (options.containsKey("--width") ? ", " + options.get("--width") + "x" + options.get("--height") : "")
            + (options.containsKey("--fullscreen") ? ", tam ekran" : ""));
        String host = options.get("--server"), port = options.getOrDefault("--port", "25565");
        String quick = options.get("--quickPlayMultiplayer");
        if (quick != null) { int colon = quick.lastIndexOf(':'); host = quick.substring(0, colon); port = quick.substring(colon + 1); }
        if (host == null) { say("Sunucu verilmedi; ana menüde bekleniyor."); Thread.sleep(PLAY_MS); }
        else join(host, Integer.parseInt(port));
        say("Oyun kapanıyor.");
    }

    /** Handshake (packet 0: protocol, host, port, next state 2 = login), VarInt-framed; then one line back. */
    static void join(String host, int port) throws InterruptedException {
        try (Socket socket = new Socket()) {
            socket.connect(new InetSocketAddress(host, port), 5000);
            socket.setSoTimeout(20000);
            ByteArrayOutputStream packet = new ByteArrayOutputStream();
            varInt(packet, 0); varInt(packet, PROTOCOL);
            byte[] name = host.getBytes(StandardCharsets.UTF_8);
            varInt(packet, name.length); packet.write(name);
            packet.write(port >> 8); packet.write(port & 0xFF);
            varInt(packet, 2);
            ByteArrayOutputStream frame = new ByteArrayOutputStream();
            varInt(frame, packet.size()); packet.writeTo(frame);
            socket.getOutputStream().write(frame.toByteArray());
            socket.getOutputStream().flush();
            String answer = new BufferedReader(new InputStreamReader(socket.getInputStream(), StandardCharsets.UTF_8)).readLine();
            say(answer == null ? "Sunucu bağlantıyı yanıtsız kapattı." : "Sunucu: " + answer);
            // The player stays on the server while the game runs.
            Thread.sleep(PLAY_MS);
        } catch (IOException e) {
            say("Sunucuya bağlanılamadı: " + e.getMessage());
        }
    }

    static void varInt(ByteArrayOutputStream out, int value) {
        while ((value & ~0x7F) != 0) { out.write((value & 0x7F) | 0x80); value >>>= 7; }
        out.write(value);
    }

    static void say(String line) { System.out.println(line); log.println(line); }
}
