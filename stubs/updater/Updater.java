// Stand-in for Launchie's updater program: waits for the launcher to exit, copies each __patch/<n>/ folder over the working folder and starts the launcher again.
import java.io.IOException;
import java.nio.file.Files;
import java.nio.file.Path;
import java.nio.file.Paths;
import java.nio.file.StandardCopyOption;
import java.util.Comparator;
import java.util.List;
import java.util.stream.Collectors;
import java.util.stream.Stream;

public class Updater
{
    // Arguments: CraftY <launcher exec> <launcher pid> <debug 0|1>
    public static void main(String[] args) throws IOException
    {
        ProcessHandle.of(Long.parseLong(args[2])).ifPresent(launcher -> launcher.onExit().join());

        Path patch = Paths.get("__patch");
        if (Files.isDirectory(patch))
        {
            List<Path> dirs;
            try (Stream<Path> list = Files.list(patch))
            {
                dirs = list.filter(Files::isDirectory).sorted(Comparator.comparingInt(dir -> Integer.parseInt(dir.getFileName().toString()))).collect(Collectors.toList());
            }

            // Patches apply in the order they were downloaded, each replacing what is there
            for (Path dir : dirs)
            {
                List<Path> files;
                try (Stream<Path> walk = Files.walk(dir))
                {
                    files = walk.filter(Files::isRegularFile).collect(Collectors.toList());
                }

                for (Path file : files)
                {
                    Path target = dir.relativize(file);
                    if (target.getParent() != null)
                        Files.createDirectories(target.getParent());
                    Files.copy(file, target, StandardCopyOption.REPLACE_EXISTING);
                }
            }
        }

        try
        {
            new ProcessBuilder(args[1]).inheritIO().start();
        }
        catch (IOException e)
        {
            if (args[3].equals("1"))
                System.err.println("Could not start the launcher " + args[1] + ": " + e.getMessage());
        }
    }
}
