/*
 * Parses arguments into any option class T with CommandLineParser, ignoring unknown switches and
 * matching names and enum values case-insensitively, then runs the class's OnParsed hook.
 */
using CommandLine;
using Newtonsoft.Json.Linq;

using System;
using Ixnevia.Cef;
namespace CEFBrowserProcess.SubProcess
{
    class BaseCommandLine<T> where T : IBaseCommandLine, new()
    {
        /// <summary>
        /// Starts from a default new T(), so parse errors are logged and that default instance is
        /// still returned after OnParsed runs on it. Exceptions, including those from OnParsed, are
        /// swallowed, and whatever object is held at that point is returned.
        /// </summary>
        public static T Parse(string[] args)
        {
            T commandLine = new T();
            try
            {
               using (var parser = new Parser(@with =>
                {
                    @with.IgnoreUnknownArguments = true;
                    @with.CaseInsensitiveEnumValues = true;
                    @with.CaseSensitive = false;
                }))
                {
                    parser.ParseArguments<T>(args)
                        .WithNotParsed(errors =>
                        {
                            foreach (var oneError in errors)
                            {
                                CEFBrowserProcess.Common.RendererLogger.Instance.Error($"Parse command line error {oneError}" , null);
                            }
                        })
                        .WithParsed(x =>
                        {
                            commandLine = x;
                        });
                }

                commandLine?.OnParsed();
            }
            catch (Exception ex)
            {

            }
            return commandLine;
        }

    }
}
