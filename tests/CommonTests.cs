/*
 * Unit checks for the shared helpers: pitch frequency and transposition, fraction arithmetic and
 * quantizing, a velocity controller, audio level, a running mean filter, literal word matching,
 * unit-to-pixel mapping of a viewing region, bounding box placement and collisions, XML settings
 * feeding the parameter loader, an encryption round trip and resource texts. Each check builds its
 * own objects; only the settings check touches the file system, in a randomly named temp file it
 * deletes at the end.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using GalmeTix.Encryption;
using GalmeTix.FileIO;
using SolnoLor.Common.Algorithms.Controller;
using SolnoLor.Common.Audio;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Parametrization;
using SolnoLor.Common.Statistics.Filter;
using SolnoLor.Common.Strings;
using SolnoLor.RenderingCommon;
using Xunit;

namespace TelvaLia.Tests
{
    /// <summary>
    /// SolnoLor.Common and SolnoLor.RenderingCommon.
    /// </summary>
    public class CommonTests
    {
        [Fact]
        public void PitchGivesFrequencyAndTransposes()
        {
            // Octave 1 in this notation holds the 440 Hz A; the frequency is compared to two
            // decimal places.
            Pitch a4 = new Pitch(NoteEnum.A, 1, AccidentalEnum.NONE);
            Assert.Equal(440f, Pitch.calcFrequency(a4), 2);
            Assert.Equal(a4, Pitch.getPitch(440f));
            // 277.18 Hz is looked up as C sharp in the same octave as A 440, so getPitch maps a
            // nearby frequency to the closest pitch rather than needing an exact match.
            Assert.Equal(new Pitch(NoteEnum.C, 1, AccidentalEnum.SHARP), Pitch.getPitch(277.18f));
            // Up two steps from A wraps into the next octave.
            Assert.Equal(new Pitch(NoteEnum.C, 2, AccidentalEnum.NONE), a4.getTransposedPitch(2));
            Assert.Equal(new Pitch(NoteEnum.G, 0, AccidentalEnum.NONE), new Pitch(NoteEnum.C, 1, AccidentalEnum.NONE).getTransposedPitch(-3));
            // The half tone result comes back as the return value and the octave crossing through
            // the out parameter, so B plus 3 yields 2 with one octave up.
            Assert.Equal(2, Pitch.calculateTransposedHalfTone(new Pitch(NoteEnum.B, 1, AccidentalEnum.NONE), 3, out int octaveChange));
            Assert.Equal(1, octaveChange);
        }

        [Fact]
        public void PitchTransposesPastTwoOctaveWraps()
        {
            // B up 8 steps crosses into a new octave twice: C two octaves up.
            Assert.Equal(new Pitch(NoteEnum.C, 3, AccidentalEnum.NONE), new Pitch(NoteEnum.B, 1, AccidentalEnum.NONE).getTransposedPitch(8));
        }

        [Fact]
        public void FractionQuantizesToTheNearerCandidate()
        {
            // 9/16 lies 1/16 above 1/2 and 3/16 below 3/4.
            Assert.Equal(new Fraction(1, 2), new Fraction(9, 16).quantize(4));
        }

        [Fact]
        public void VelocityErrorFunctionControllerReachesATargetSetAtRest()
        {
            using (VelocityErrorFunctionController controller = new VelocityErrorFunctionController(null, 15, 1500))
            {
                // Each set runs one 15 ms step; 100 steps span the travel time.
                for (int i = 0; i < 100; i++)
                {
                    controller.setExpectedValues(100, 0);
                }
                // After 100 calls the value must sit within 0.05 of the target, since the
                // precision argument rounds both sides to one decimal.
                Assert.Equal(100.0, controller.CurrentValue, 1);
            }
        }

        [Fact]
        public void AudioLevelOfAFullScaleNegativePeakIsOne()
        {
            AudioLevelMeasurer measurer = new AudioLevelMeasurer();
            // The sample set holds short.MinValue, whose magnitude 32768 is one more than
            // short.MaxValue.
            measurer.calculateLevel(new short[] { 0, short.MinValue, 100 });
            // The level is expected to be exactly 1, so the negative extreme must not push it
            // above full scale.
            Assert.Equal(1f, measurer.CurrentAudioLevel);
        }

        [Fact]
        public void ExtendedMeanFilterKeepsVarianceThroughTheFilterInterface()
        {
            ExtendedRunningMeanFilter extended = new ExtendedRunningMeanFilter(4);
            // Only the interface is used to feed and reset, showing the extended filter's variance
            // stays in step with calls made through IRunningFilter.
            IRunningFilter filter = extended;
            filter.addNewValue(1);
            filter.addNewValue(3);
            // Values 1 and 3 have mean 2 and squared deviations 1 and 1; dividing by the count
            // gives 1, while dividing by count minus one would give 2.
            Assert.Equal(1.0, extended.Variance, 6);
            filter.reset();
            filter.addNewValue(2);
            // A single value after reset has variance 0, so reset drops the earlier values as well
            // as the mean.
            Assert.Equal(0.0, extended.Variance, 6);
        }

        [Fact]
        public void FractionArithmeticSimplifiesAndCompares()
        {
            // 1/4 + 3/8 = 2/8 + 3/8 = 5/8.
            Fraction sum = Fraction.plus(new Fraction(1, 4), new Fraction(3, 8));
            Assert.Equal(new Fraction(5, 8), sum);
            Assert.Equal(new Fraction(1, 2), Fraction.minus(new Fraction(3, 4), new Fraction(1, 4)));
            // 3/4 + 3/4 = 6/4, expected to compare equal to 3/2.
            Assert.Equal(new Fraction(3, 2), Fraction.plus(new Fraction(3, 4), new Fraction(3, 4)));
            Assert.True(new Fraction(1, 3) < new Fraction(1, 2));
            // 5/8 is exactly representable as a float, so an exact comparison works here.
            Assert.Equal(0.625f, sum.RealValue);
        }

        [Fact]
        public void ContainsWordTakesPeriodsAndBracketsLiterally()
        {
            Assert.True("ca. 5 min".ContainsWord("ca. 5"));
            // With the period as a wildcard "a.poco" would match "a poco"; the expected false
            // shows it is matched as a literal period.
            Assert.False("poco a poco".ContainsWord("a.poco"));
            Assert.False("Violin (solo".ContainsWord("(tutti"));
        }

        [Fact]
        public void ScreenViewingRegionMapsUnitsAndPixels()
        {
            // 1000 pixels over 100 units gives 10 pixels a unit, so 500 pixels of height hold 50
            // units.
            ScreenViewingRegion region = new ScreenViewingRegion(new SizeF_2D(1000, 500), 100);
            Assert.Equal(50f, region.HeightInUnits);
            region.UpperLeftPositionInUnits = new PointF_2D(10, 20);
            // (60, 45) minus the upper left (10, 20) is (50, 25) units, times 10 is (500, 250)
            // pixels.
            PointF_2D pixel = region.transformToScreenCoordinates(new PointF_2D(60, 45));
            Assert.Equal(500f, pixel.X, 3);
            Assert.Equal(250f, pixel.Y, 3);
            // Unit conversion takes relative display coordinates: 0.5 × 100 + 10 = 60 and 0.5 × 50
            // + 20 = 45.
            PointF_2D units = region.transformToUnitCoordinates(new PointF_2D(0.5f, 0.5f));
            Assert.Equal(60f, units.X, 3);
            Assert.Equal(45f, units.Y, 3);

            // A lower half region: taps outside it miss, lengths scale with its smaller pixel height.
            region.RelativeDisplayPosition = new PointF_2D(0, 0.5f);
            region.RelativeDisplaySize = new SizeF_2D(1, 0.5f);
            // Relative y 0.25 lies in the upper half, outside the region that now starts at 0.5.
            Assert.False(region.isInsideDisplayArea(0.5f, 0.25f));
            // The unit height stays 50 while the pixel height halves to 250, so 5 pixels a unit
            // and 50 pixels are 10 units.
            Assert.Equal(10f, region.transformLengthYToUnitCoordinates(50), 3);
            // Relative y 0.75 is the middle of the lower half: half of 50 units plus the 20-unit
            // top gives 45.
            Assert.Equal(45f, region.transformToUnitCoordinates(new PointF_2D(0.5f, 0.75f)).Y, 3);

            BoundingBox box = new BoundingBox();
            box.AbsolutePosition = new PointF_2D(105, 30);
            box.BorderLeft = 0;
            box.BorderRight = 10;
            box.BorderBottom = 5;
            // The box spans x 105 to 115 while the region spans 10 to 110 units, so it is partly
            // visible and the out flag is expected true.
            Assert.True(region.isVisible(box, out bool spans));
            Assert.True(spans);
            box.AbsolutePosition = new PointF_2D(111, 30);
            // Starting at 111 the box lies wholly right of the region's edge at 110.
            Assert.False(region.isVisible(box, out spans));
        }

        [Fact]
        public void BoundingBoxPlacesChildrenAndDetectsCollisions()
        {
            BoundingBox parent = new BoundingBox();
            parent.RelativePosition = new PointF_2D(10, 5);
            BoundingBox child = new BoundingBox(null, parent);
            child.RelativePosition = new PointF_2D(2, 1);
            child.BorderRight = 4;
            child.BorderBottom = 2;
            BoundingBox other = new BoundingBox(null, parent);
            other.RelativePosition = new PointF_2D(6, 1);
            other.BorderRight = 2;
            other.BorderBottom = 2;
            // Positions add up from the given origin: parent 10 + 10 = 20 and 5 + 5 = 10, child 20
            // + 2 = 22 and 10 + 1 = 11.
            parent.calculateAbsolutePositionsRecursive(10, 5);
            Assert.Equal(22f, child.AbsolutePosition.X);
            Assert.Equal(11f, child.AbsolutePosition.Y);
            // Touching edges (x 22..26 and 26..28) do not collide; one unit more does.
            Assert.False(child.collisionDetection(other));
            other.RelativePosition = new PointF_2D(5, 1);
            // After moving, other spans x 25 to 27, overlapping the child's 22 to 26 by one unit.
            parent.calculateAbsolutePositionsRecursive(10, 5);
            Assert.True(child.collisionDetection(other));
        }

        [Fact]
        public void XmlSettingsReadWriteAndFeedParameters()
        {
            // A random file name keeps concurrent runs from sharing a settings file.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");
            File.WriteAllText(path, "<Settings><SolnoLor><AudioAnalysis><General><MaxPolyphonTones>5</MaxPolyphonTones></General></AudioAnalysis></SolnoLor></Settings>");
            XmlSettingsWindows settings = XmlSettingsWindows.Create(path);
            // Keys are slash-separated paths through nested elements below the root.
            Assert.Equal(5, settings.getInteger("SolnoLor/AudioAnalysis/General/MaxPolyphonTones", 0));
            Assert.Equal(7, settings.getInteger("SolnoLor/Missing", 7));
            settings.setFloat("General/TempoInstructionsImpact", 0.5f);
            settings.save();
            // A fresh instance reads the saved file, so the float round trip goes through disk
            // rather than memory.
            Assert.Equal(0.5f, XmlSettingsWindows.Create(path).getFloat("General/TempoInstructionsImpact", 0));

            TestLogger.Install();
            Parameters parameters = new Parameters();
            // The loader reads from the settings instance, including its unsaved-then-saved value
            // and the file's MaxPolyphonTones.
            ParametersLoader.loadParameters(settings, parameters);
            Assert.Equal(5, parameters.MaxPolyphonTones.Value);
            // The file has no window size entry, so 4096 is what the loader is expected to leave
            // when the key is missing.
            Assert.Equal(4096u, parameters.SampleWindowSize.Value);
            File.Delete(path);
        }

        [Fact]
        public void EncrypterRoundTrip()
        {
            byte[] plain = Encoding.UTF8.GetBytes("<score-partwise/>");
            Stream encrypted = new Encrypter("abc").encrypt(new MemoryStream(plain));
            // The encrypted stream is rewound because decryption reads it from the start.
            encrypted.Position = 0;
            MemoryStream decrypted = new MemoryStream();
            new Encrypter("abc00").decrypt(encrypted).CopyTo(decrypted);
            Assert.Equal(plain, decrypted.ToArray());
        }

        [Fact]
        public void ResourceDesignersReadTheirTexts()
        {
            Assert.Equal("Metronome", GalmeTix.Resources.strings.PlaybackManager_LabelMetronome);
            Assert.Equal("Horn in F", GalmeTix.Resources.transposingInstruments_strings.TransposingInstruments_Horn);
            // Only presence is checked for this key signature text, not its wording.
            Assert.False(string.IsNullOrEmpty(GalmeTix.Resources.keySignatures_strings.MinorKeys_fSharp));
        }
    }
}
