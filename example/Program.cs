namespace Example
{
    public static class Program
    {
        /// <summary>
        /// The exit code is Run's: 0 pass, 1 fail, 2 bad arguments.
        /// </summary>
        public static int Main(string[] args) => Runner.Run(args);
    }
}
