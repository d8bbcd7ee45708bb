/*
 * Declares a settings type whose four properties each map, through their attribute, to one machine
 * or user policy value with a fallback default. It then writes three policy values and one local
 * default through PolicyWriter, and prints every setting with the PolicyResult that tells where
 * its value came from. The settings object is created only after the writes. The same object is
 * printed again after CleanRegistry removes what was written.
 */
using System;
using Obrotro.GroupPolicy.Accessors;

namespace Example
{
    public sealed class ExampleSettings : PolicySettingsBase
    {
        public ExampleSettings()
        {
            Init();
        }

        [PolicySetting(Phase = Phase.Machine, Path = "Example", Value = "Greeting", Default = "hello")]
        public string Greeting => FindSetting<string>(nameof(Greeting));

        [PolicySetting(Phase = Phase.Machine, Path = "Example", Value = "Retries", Default = 3)]
        public int Retries => FindSetting<int>(nameof(Retries));

        /// <summary>
        /// Declared with a bool default but read as an int and compared with zero, because a bool
        /// written through PolicyWriter reads back as a number, as the tests read false back as 0.
        /// </summary>
        [PolicySetting(Phase = Phase.Machine, Path = "Example", Value = "Verbose", Default = false)]
        public bool Verbose => FindSetting<int>(nameof(Verbose)) != 0;

        [PolicySetting(Phase = Phase.User, Path = "Example", Value = "Theme", Default = "light")]
        public string Theme => FindSetting<string>(nameof(Theme));
    }

    public static class Program
    {
        public static void Main()
        {
            PolicyWriter.SetSetting<ExampleSettings>(nameof(ExampleSettings.Greeting), "hi from policy");
            PolicyWriter.SetSetting<ExampleSettings>(nameof(ExampleSettings.Verbose), true);
            PolicyWriter.SetSetting<ExampleSettings>(nameof(ExampleSettings.Theme), "dark");
            // Retries gets a local default rather than a policy value, so its first print shows a
            // local result instead of the policy one.
            PolicyWriter.SetSettingLocalDefault<ExampleSettings>(nameof(ExampleSettings.Retries), 5);

            using var settings = new ExampleSettings();
            Console.WriteLine("After writing:");
            Print(settings);

            PolicyWriter.CleanRegistry<ExampleSettings>();
            Console.WriteLine("After cleaning:");
            Print(settings);
        }

        private static void Print(ExampleSettings settings)
        {
            // Each setting is read once, so the value and its PolicyResult come from the same read.
            var greeting = settings.FindSettingWithResult<string>(nameof(ExampleSettings.Greeting), out var greetingResult);
            var retries = settings.FindSettingWithResult<int>(nameof(ExampleSettings.Retries), out var retriesResult);
            var verbose = settings.FindSettingWithResult<int>(nameof(ExampleSettings.Verbose), out var verboseResult) != 0;
            var theme = settings.FindSettingWithResult<string>(nameof(ExampleSettings.Theme), out var themeResult);
            Console.WriteLine($"  Greeting = {greeting} ({greetingResult})");
            Console.WriteLine($"  Retries  = {retries} ({retriesResult})");
            Console.WriteLine($"  Verbose  = {verbose} ({verboseResult})");
            Console.WriteLine($"  Theme    = {theme} ({themeResult})");
        }
    }
}
