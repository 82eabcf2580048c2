// Stand-in for the mod loader's launch class, shipped as a library of the loader's profile: it names itself
// and hands over to the game's main class, which comes from the client jar on the same classpath.
package valvoro.game;

public final class Loader {
    public static void main(String[] args) throws Exception {
        System.out.println("Yükleyici " + System.getProperty("valvoro.loader", "?") + " oyunu başlatıyor.");
        Class.forName("valvoro.game.Game").getMethod("main", String[].class).invoke(null, (Object) args);
    }
}
