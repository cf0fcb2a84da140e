/*
 * Runs the secure host and returns its result as the process exit code.
 */
using NorriNia.SecureHost;

return await SecureHostMain.RunAsync(args).ConfigureAwait(false);
