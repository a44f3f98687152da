using System;
using System.Text.Json;

namespace G70xSystem
{
    /// <summary>
    /// This class holds path metadata for json files holding Preset data
    /// </summary>
    public class Preset
    {
        /// <summary>
        /// Set only by the constructor and never changed; the file itself is never opened or
        /// checked here.
        /// </summary>
        string path;

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="path">File path</param>
        public Preset(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// File path metadata
        /// </summary>
        public string Path
        {
            get
            {
                return path;
            }
            
        }

        /// <summary>
        /// This provide and easy way to use the overriden String type in data binding generaed in default interface or controls
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Shows only the file name in bound lists, so "presets/warm.json" displays as
            // "warm.json"; a null path yields null.
            return System.IO.Path.GetFileName(this.Path);
        }


    }
}
