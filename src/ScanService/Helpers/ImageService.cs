/*
 * Rotates stored page images on disk. RotatePage reads one file from the temp folder, turns it,
 * writes it under a fresh name and deletes the old file; RotateDocument repeats that for a list of
 * ids.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace ScanService.Helpers
{
    public static class ImageService
    {
        // Turns the page clockwise and saves it under a new name, so that a browser shows the new thumbnail.
        public static string RotatePage(string tempPath, string id, int angle)
        {
            string path = Path.Combine(tempPath, id);
            // An id with folder parts, or one naming no file, gives null, which callers treat as
            // not found.
            if (Path.GetFileName(id) != id || !File.Exists(path))
                return null;

            // Keeps the part before the first '=' and appends a new 32-hex-digit Guid, so rotating
            // page_1=a gives page_1=b: the name never grows and keeps its page prefix.
            string newName = id.Split('=')[0] + "=" + Guid.NewGuid().ToString("N");
            using (Image image = Image.FromFile(path))
            {
                ImageFormat format = image.RawFormat;
                // Any angle is brought into 0..359: -90 gives 270 and 450 gives 90. An angle that
                // is not a multiple of 90 leaves the picture unturned, though it is still saved
                // under a new name.
                image.RotateFlip(((angle % 360 + 360) % 360) switch
                {
                    90 => RotateFlipType.Rotate90FlipNone,
                    180 => RotateFlipType.Rotate180FlipNone,
                    270 => RotateFlipType.Rotate270FlipNone,
                    _ => RotateFlipType.RotateNoneFlipNone
                });
                image.Save(Path.Combine(tempPath, newName), format);
            }
            // The old file is deleted only after the image is disposed, because Image.FromFile
            // holds it open.
            File.Delete(path);
            return newName;
        }

        public static List<string> RotateDocument(string tempPath, List<string> ids, int angle)
        {
            // Pages not found are dropped and the rest keep their order; an empty list means none
            // was found.
            return ids.Select(id => RotatePage(tempPath, id, angle)).Where(name => name != null).ToList();
        }
    }
}
