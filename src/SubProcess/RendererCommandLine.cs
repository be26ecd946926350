/*
 * Holds the switches shared by all sub-process kinds: the CEF process type, the owner process id
 * and a comma-separated feature list. OnParsed, run by BaseCommandLine.Parse, loads that list into
 * a set for HasFeature.
 */
using CommandLine;
using System.Collections.Generic;

using System;

namespace CEFBrowserProcess.SubProcess
{
    class RendererCommandLine : BaseCommandLine<RendererCommandLine>, IBaseCommandLine
    {
        [Option("type", Required = false, HelpText = "CEF processType")]
        public string ProcessType { get; set; }

        [Option("ow-process-id", Required = false,
            HelpText = "Owner process id")]
            public int ParentPID { get; set; }

        [Option("ow-enable-features", Required = false,
            HelpText = "explicit enabled features")]
        public string EnabledFeatures { get; set; }
        HashSet<string> _enabledFeature = new HashSet<string>();

        /// <summary>
        /// Matching is exact and case-sensitive under the set's default comparer; null or empty
        /// input returns false.
        /// </summary>
        public bool HasFeature(string feature)
        {
            if(string.IsNullOrEmpty(feature))
            {
                return false;
            }

            return _enabledFeature?.Contains(feature) ?? false;
        }

        public void ParseFeatures(string features)
        {
            if(string.IsNullOrEmpty(features))
            {
                return;
            }

            try
            {
                // Split does no trimming, so "a, b" stores "a" and " b", and HasFeature("b") is
                // then false. Repeated calls add to the set.
                var featSet = new HashSet<string>(features.Split(','));

                _enabledFeature.UnionWith(featSet);
            }
            catch(Exception ex)
            {

            }
        }

        public void OnParsed()
        {
            ParseFeatures(EnabledFeatures);
        }

    }
}
