/*
 * Root save record bundling a version and last-saved text with lists of dots, lines, environment
 * and drawing data, title blocks, runs, a legend and an overlay image string.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

namespace DataModels
{
    [System.Serializable]
    public class Serializablelist
    {
        public string saveVersion;
        public string lastSaved;
        public List<DotInfo> Dots;
        public List<LineInfo> Lines;
        public List<EnvironmentInfo> Environment;
        public List<DrawingInfo> Drawinging;
        public string OverlayIMG_String;
        public List<BlockData> TitleBlocks;
        public List<RunInfo> Runs;
        public LegendScript.LegendSaveData Legend;
    }

}
