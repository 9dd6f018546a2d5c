/*
 * Maps an integer to the SheetMusicPackage member with that underlying value by scanning every
 * defined member, returning None when no member matches.
 */
using System;
using System.Linq;

namespace SolnoLor.Common.Enums
{
    public class MusicSheetParametersUtil
    {
        public static SheetMusicPackage intToSheetMusicPackage(int packageToConvert)
        {
            var sheetPackages = Enum.GetValues(typeof(SheetMusicPackage)).Cast<SheetMusicPackage>();

            foreach(SheetMusicPackage package in sheetPackages)
            {
                if((int) package == packageToConvert)
                {
                    return package;
                }
            }

            return SheetMusicPackage.None;
        }
    }
}
