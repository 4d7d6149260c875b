/*
 * Body of the rotate requests: the page ids to turn and the clockwise angle in degrees.
 */
using System.Collections.Generic;

namespace ScanService.Models
{
    public class RotateModel
    {
        public List<string> Id { get; set; }
        public int Angle { get; set; }
    }
}
