// Stand-in for the authlib-injector 1.2.8 Java agent: only logs the auth server URL
// it was given (-javaagent:<jar>=<url>) and marks itself loaded for the game stand-in.
package moe.yushi.authlibinjector;

public final class Premain {
    public static void premain(String arg) {
        System.out.println("[authlib-injector] [INFO] Authentication server: " + arg);
        System.setProperty("authlibinjector.loaded", "true");
    }
}
