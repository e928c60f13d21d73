// Stand-in for the Minecraft server (and so for Paper's and Fabric's server jars) and for the Forge
// and NeoForge installers: one small jar that does what the program needs of each.
// As the server: reads server.properties, prints its start and "Done" lines, takes players on
// server-port (a connection's first line is the player's name; its close, the player leaving) and
// reads commands from standard input until "stop".
// As the installer (--installServer, run in the instance folder): from its own file name
// (forge-MC-VER-installer.jar or neoforge-VER-installer.jar) it writes the loader's win_args.txt and
// unix_args.txt under libraries/, which start the server from a copy of this jar there.
import java.io.*;
import java.net.*;
import java.nio.charset.StandardCharsets;
import java.nio.file.*;
import java.util.*;

public class Main {
    static final PrintStream out = new PrintStream(new FileOutputStream(FileDescriptor.out), true, StandardCharsets.UTF_8);

    public static void main(String[] args) throws Exception {
        Path self = Paths.get(Main.class.getProtectionDomain().getCodeSource().getLocation().toURI());
        if (Arrays.asList(args).contains("--installServer")) install(self);
        else serve();
    }

    static void log(String line) {
        out.printf("[%tT] [Server thread/INFO]: %s%n", new Date(), line);
    }

    static void install(Path self) throws IOException {
        String name = self.getFileName().toString();
        String dir;
        if (name.startsWith("neoforge-") && name.endsWith("-installer.jar"))
            dir = "libraries/net/neoforged/neoforge/" + name.substring(9, name.length() - 14);
        else if (name.startsWith("forge-") && name.endsWith("-installer.jar"))
            dir = "libraries/net/minecraftforge/forge/" + name.substring(6, name.length() - 14);
        else {
            out.println("Not a Forge or NeoForge installer: " + name);
            System.exit(1);
            return;
        }
        out.println("Installing server into " + Paths.get("").toAbsolutePath());
        Path target = Paths.get(dir);
        Files.createDirectories(target);
        Path jar = target.resolve("server.jar");
        Files.copy(self, jar, StandardCopyOption.REPLACE_EXISTING);
        String argsLine = "-jar " + dir + "/server.jar" + System.lineSeparator();
        Files.writeString(target.resolve("win_args.txt"), argsLine);
        Files.writeString(target.resolve("unix_args.txt"), argsLine);
        out.println("Wrote " + dir + "/win_args.txt and unix_args.txt");
        out.println("The server installed successfully");
    }

    static void serve() throws Exception {
        long start = System.nanoTime();
        Properties props = new Properties();
        File file = new File("server.properties");
        if (file.exists()) try (Reader r = new InputStreamReader(new FileInputStream(file), StandardCharsets.UTF_8)) { props.load(r); }
        int port = Integer.parseInt(props.getProperty("server-port", "25565").trim());
        log("Starting minecraft server version stand-in");
        log("Starting Minecraft server on *:" + port);
        ServerSocket socket = new ServerSocket(port);
        Thread players = new Thread(() -> {
            while (true) {
                try {
                    Socket s = socket.accept();
                    new Thread(() -> player(s)).start();
                } catch (IOException e) {
                    return;
                }
            }
        });
        players.setDaemon(true);
        players.start();
        log("Done (" + String.format(Locale.ROOT, "%.3f", (System.nanoTime() - start) / 1e9) + "s)! For help, type \"help\"");
        log("Message of the day: " + props.getProperty("motd", ""));
        BufferedReader in = new BufferedReader(new InputStreamReader(System.in, StandardCharsets.UTF_8));
        String line;
        while ((line = in.readLine()) != null) {
            line = line.trim();
            if (line.equals("stop")) break;
            if (!line.isEmpty()) log("Unknown or incomplete command: " + line);
        }
        log("Stopping server");
        socket.close();
        System.exit(0);
    }

    static void player(Socket s) {
        String name = null;
        try (s; BufferedReader r = new BufferedReader(new InputStreamReader(s.getInputStream(), StandardCharsets.UTF_8))) {
            name = r.readLine();
            if (name == null || name.trim().isEmpty()) return;
            log(name.trim() + " joined the game");
            while (r.readLine() != null) { }
        } catch (IOException e) {
            // a broken connection is a player leaving too
        }
        if (name != null && !name.trim().isEmpty()) log(name.trim() + " left the game");
    }
}
