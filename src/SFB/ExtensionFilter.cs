/*
 * Pairs a filter name with the file extensions it covers; params lets callers list extensions
 * inline.
 */
using UnityEngine;
using System.Runtime.CompilerServices;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;
        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }
}
