/*
 * Holds the data folder that Launcher prepares for this run.
 */

public static class GoogleLens {
    public static string DataRoot;
}
