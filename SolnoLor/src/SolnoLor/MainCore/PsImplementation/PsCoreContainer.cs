/*
 * Loads a library entry into the core and saves its per-sheet settings back to the library.
 * Opening normalises pitch-monitor flags, stops playback, parses the file from the library stream
 * into a MusicSheet and applies stored sheet parameters. It then builds the graphical sheet,
 * reinitialises playback and passes the result to the display logic and listeners, while PDF
 * entries only become the current library sheet with graphicalMusicSheet cleared. Failures are
 * logged and reported through MessageOccurred when a handler is attached, and a missing file, an
 * empty sheet or an error reaching the outer catch also raises CommandProcessingCompleted with
 * false. saveSheetUserSettings_ acts on the state opening leaves behind: with a graphical sheet it
 * stores a thumbnail and the sheet parameters, otherwise only the library sheet's parameter
 * object.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using SolnoLor.AudioIO.Interfaces;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Strings;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Graphical;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.RenderingCommon;
using GalmeTix.Resources;

namespace SolnoLor.MainCore.PsImplementation
{
	public class PsCoreContainer : CoreContainer
	{
		/// <summary>
		/// Serves as the source of sheet streams and stored parameters, and as the target for
		/// thumbnails and saved settings; saving returns at once when it is null.
		/// </summary>
		private ILibraryManager musicLibrary;
		public PsCoreContainer(
			ILibraryManager musicLibrary,
			IMailController sendMail = null,
			IProcessingPipeline pipeline = null,
			IAudioMetronomePlayer audioMetronomePlayer = null,
			IAudioPlayer audioSampleMidiPlayer = null,
			IMultiAudioFilePlayer audioFilePlayer = null,
			ISolnoLorFactory factory = null,
			IFontManager tmh = null,
			ISettings settings = null,
			IStatusBarManager statusBar = null)
			: base(sendMail, pipeline, audioMetronomePlayer, audioSampleMidiPlayer, audioFilePlayer, factory, tmh, settings, statusBar)
		{
			// Assigns a static property, so every MusicSheetCalculator sees this
			// TransposeCalculator once any PsCoreContainer has been constructed.
			MusicSheetCalculator.TransposeCalculator = new TransposeCalculator();
			this.musicLibrary = musicLibrary;
		}

		protected override void openLibrarySheet_(LibrarySheet librarySheet)
		{
			try
			{
				if (librarySheet != null)
				{
					try
					{
						//Ensure that exactly one pitch monitor is activated
						if (librarySheet.MusicSheetType != MusicSheetType.pdf)
						{
							// Counts flagged instruments first. With two or more, only the first
							// flagged one in list order keeps its flag, so flags [false, true,
							// true] become [false, true, false]. With none, the first instrument
							// is flagged.
							int pitchmonitorCount = 0;
							foreach (LibrarySheet.LibrarySheetInstrument sheetInstrument in librarySheet.InstrumentList)
							{
								if (sheetInstrument.PitchMonitor)
									pitchmonitorCount++;
							}
							if (pitchmonitorCount > 1)
							{
								bool pitchmonitorFound = false;
								foreach (LibrarySheet.LibrarySheetInstrument sheetInstrument in librarySheet.InstrumentList)
								{
									if (sheetInstrument.PitchMonitor)
									{
										if (pitchmonitorFound)
											sheetInstrument.PitchMonitor = false;
										else
											pitchmonitorFound = true;
									}
								}
							}
							else if (pitchmonitorCount == 0)
							{
								// Any exception in this normalisation is only logged, and the
								// sheet is still opened.
								librarySheet.InstrumentList[0].PitchMonitor = true;
							}
						}
					}
					catch (Exception ex)
					{
						var method = MethodInfo.GetCurrentMethod();
						Logger.DefaultLogger.logError(LogLevel.Error, method.DeclaringType.Name + ": " + method.Name, ex);
					}

					var sheetName = "";
					sheetName = librarySheet.Title;
					Logger.DefaultLogger.passCheckpoint("Open MusicSheet: " + sheetName);
					try
					{
						if (musicSheetDisplayer != null)
						{
							musicSheetDisplayer.Renderer.removeAllBackBuffers();
							musicSheetDisplayer.PreviewImageRenderer.removeAllBackBuffers();
						}

					}
					catch (Exception ex)
					{
						var method = MethodInfo.GetCurrentMethod();
						Logger.DefaultLogger.logError(LogLevel.ERROR, method.DeclaringType.Name + ": " + method.Name, ex);
					}

					// Playback is stopped before the current sheet is replaced, and the
					// metronome-only tempo is reset to 100 BPM for every opened sheet.
					if (RunningState == PsState.Running)
						stop_();
					playbackManager.MetronomeOnlyBPM = 100f;

					// CurrentLibrarySheet is set before the guitar-tab return, so tabs still
					// become the current sheet. With the previous graphical sheet dropped,
					// saveSheetUserSettings_ can store their parameter object later.
					CurrentLibrarySheet = librarySheet;
					try
					{
						// PDF entries stop here: no parse, display update, playback init or
						// MusicSheetChanged event happens, and the old graphical sheet's music
						// sheet is not disposed.
						if (librarySheet.MusicSheetType == MusicSheetType.pdf)
						{
							graphicalMusicSheet = null;
							return;
						}
					}
					catch (Exception ex)
					{
						var method = MethodInfo.GetCurrentMethod();
						Logger.DefaultLogger.logError(LogLevel.ERROR, method.DeclaringType.Name + ": " + method.Name, ex);
					}

					MusicSheet musicSheet = null;
					try
					{
						// Only xml, mxl and mid are parsed; any other type leaves musicSheet null
						// and ends in the not-a-music-sheet error below.
						switch (librarySheet.MusicSheetType)
						{
							case MusicSheetType.xml:
							case MusicSheetType.mxl:
							case MusicSheetType.mid:
								musicSheet = openMusicSheetFromStream(musicLibrary.getStreamFromLibrary(librarySheet), librarySheet.Filename);
								break;
							default:
								break;
						}
					}
					catch (FileNotFoundException fileNotFoundException)
					{

						// Only a missing file is handled here; other parse exceptions fall through
						// to the outer catch, which reports a generic read error.
						var msg = string.Format(strings.PsCoreContainer_MusicSheetNotFoundOrNotReadable, librarySheet.Filename);
						var musicSheetInfo = "";
						if (librarySheet != null)
							musicSheetInfo = "musicSheet: " + librarySheet;

						var method = MethodInfo.GetCurrentMethod();
						Logger.DefaultLogger.logError(LogLevel.ERROR, string.Format("{0}: {1}", method.DeclaringType.Name, method.Name), musicSheetInfo, fileNotFoundException);
						MessageOccurred?.Invoke(MessageBoxType.Error, msg, MessageBoxTopic.SheetLoadingProblem, librarySheet.Filename);
						CommandProcessingCompleted?.Invoke(CommandType.openMusicSheet, false);
						return;
					}

					// A sheet that parsed but has no source measures is rejected the same way as a
					// null one.
					if (musicSheet == null || musicSheet.SourceMeasures.Count == 0)
					{
						var uiResText = strings.PsCoreContainer_IsNoMusicSheetError;
						MessageOccurred?.Invoke(MessageBoxType.Error, uiResText, MessageBoxTopic.SheetLoadingProblem, librarySheet);
						CommandProcessingCompleted?.Invoke(CommandType.openMusicSheet, false);
						return;
					}

					this.musicSheet = musicSheet;
					musicSheet.LibrarySheet = librarySheet;
					musicSheet.SolnoLorInterface = this;
					// Errors are highlighted automatically only when LastOpened is still
					// DateTime.MinValue and the parser reported errors; the |= keeps a highlight
					// setting that is already on.
					bool displayErrors = librarySheet.LastOpened == DateTime.MinValue && musicSheet.Errors.Count > 0;
					librarySheet.HighlightErrors |= displayErrors;
					musicSheet.DrawErroneousMeasures = librarySheet.HighlightErrors;
					TimingSource.Settings = musicSheet.SheetPlaybackSetting;

					try
					{
						musicLibrary.loadSheetParameters(musicSheet);
						// A negative PageWidth left after loading the stored parameters is
						// replaced with DefaultPageWidth × (0.7 + 28.8 / dpi). At 96 dpi the
						// factor is 0.7 + 0.3 = 1.0, at 144 dpi 0.9 and at 72 dpi 1.1. Without an
						// interaction manager the plain default is used.
						if (musicSheet.PageWidth < 0)
						{
							if (musicSheetDisplayer?.DisplayInteractionManager != null)
							{
								var rawDpi = musicSheetDisplayer.DisplayInteractionManager.DisplayDpi;
								var defaultWidth = MusicSheet.DefaultPageWidth;
								var relativeWidthToAdd = 28.8f;
								var factor = 0.7f + (relativeWidthToAdd / (float)rawDpi);
								musicSheet.PageWidth = defaultWidth * factor;
							}
							else
							{
								musicSheet.PageWidth = MusicSheet.DefaultPageWidth;
							}
						}
					}
					catch (Exception ex)
					{
						// A failure loading stored parameters is reported but does not stop
						// opening; the sheet continues with whatever values it already had.
						string errorMsg = strings.PsCoreContainer_UserLoadSettingsError;
						var method = MethodInfo.GetCurrentMethod();
						Logger.DefaultLogger.logError(LogLevel.FATAL, method.DeclaringType.Name + ": " + method.Name, errorMsg, ex);
						if (MessageOccurred != null)
						{
							errorMsg += " - Detailed Error Message: " + ex.Message;
							MessageOccurred(MessageBoxType.Error, errorMsg, MessageBoxTopic.SheetLoadingProblem, librarySheet.Filename);
						}
					}


					// Initialises the part manager before the graphical sheet is built and before
					// playbackManager.initialize receives it.
					musicSheet.MusicPartManager.init();

					// The previous graphical sheet is kept until the new one exists and playback
					// is reinitialised; only then is its parent MusicSheet disposed.
					var oldGMS = graphicalMusicSheet;
					graphicalMusicSheet = new AdvancedMusicSheet(musicSheet, new PsSheetCalculator());
					if (GraphicalMusicSheetCreated != null)
						GraphicalMusicSheetCreated(graphicalMusicSheet);

					try
					{
						if (playbackManager != null)
						{
							playbackManager.initialize(musicSheet.MusicPartManager);
						}
					}
					catch (Exception ex)
					{
						string errorMsg = strings.PsCoreContainer_MidiOutputError;
						var method = MethodInfo.GetCurrentMethod();
						Logger.DefaultLogger.logError(LogLevel.FATAL, method.DeclaringType.Name + ": " + method.Name, errorMsg, ex);
						if (MessageOccurred != null)
						{
							errorMsg += " - Detailed Error Message: " + ex.Message;
							MessageOccurred(MessageBoxType.Error, errorMsg, MessageBoxTopic.SheetLoadingProblem, librarySheet.Filename);
						}
					}

					oldGMS?.ParentMusicSheet.Dispose();

					// Display logic and MusicSheetChanged listeners receive the new sheet only
					// after the old one has been disposed.
					musicSheetDisplayLogic.displayMusicSheet(graphicalMusicSheet);
					MusicSheetChanged?.Invoke(this, musicSheet);

					if (displayErrors)
					{
						string msg = TextTranslation.translateText("CoreContainerMessages/MusicSheetErrorsHighlighted", "This music sheet contains errors. Measures with errors will be highlighted. To display a complete error list or to disable the highlighting please go to the general sheet settings.");
					}
				}

			}
			catch (Exception ex)
			{
				// Catches anything not handled above, including errors from building or displaying
				// the graphical sheet.
				string errorMsg = strings.PsCoreContainer_MusicSheetReadError;
				var method = MethodInfo.GetCurrentMethod();
				Logger.DefaultLogger.logError(LogLevel.FATAL, method.DeclaringType.Name + ": " + method.Name, errorMsg, ex);
				if (MessageOccurred != null)
				{
					errorMsg += $" - {strings.DetailedErrorMessage}: " + ex.Message;
					MessageOccurred(MessageBoxType.Error, errorMsg, MessageBoxTopic.SheetLoadingProblem, librarySheet);
				}
				CommandProcessingCompleted?.Invoke(CommandType.openMusicSheet, false);
			}
		}

		/// <summary>
		/// With a graphical sheet present, the thumbnail and the full MusicSheet parameters are
		/// saved in separate try blocks, so a failed thumbnail does not prevent the parameters from
		/// being saved.
		/// </summary>
		protected override void saveSheetUserSettings_()
		{
			if (musicLibrary == null)
				return;

			if (graphicalMusicSheet != null)
			{
				try
				{
					// Skips the thumbnail for library sheets marked ImageFromSpotify; otherwise
					// the preview is rendered at the library's thumbnail size, truncated to int.
					if (musicLibrary != null && CurrentLibrarySheet != null && !CurrentLibrarySheet.ImageFromSpotify)
					{
						int imgWidth = (int)musicLibrary.getThumbnailImageSize().Width;
						int imgHeight = (int)musicLibrary.getThumbnailImageSize().Height;
						musicLibrary.setThumbnailImage(CurrentLibrarySheet, renderingManager.createPreviewImage(imgWidth, imgHeight));
					}
				}
				catch (Exception ex)
				{
					var uiResText = TextTranslation.translateText("CoreContainerMessages/SavePreviewImageError", "The preview Image for this music score couldn't be saved.");
					MessageOccurred?.Invoke(MessageBoxType.Error, uiResText, MessageBoxTopic.Default, null);
					var method = MethodInfo.GetCurrentMethod();
					Logger.DefaultLogger.logError(LogLevel.FATAL, method.DeclaringType.Name + ": " + method.Name, uiResText, ex);
				}

				try
				{
					musicLibrary.saveSheetParameters(graphicalMusicSheet.ParentMusicSheet);
				}
				catch (Exception ex)
				{
					string errorMsg = strings.PsCoreContainer_UserSaveSettingsError;
					var method = MethodInfo.GetCurrentMethod();
					Logger.DefaultLogger.logError(LogLevel.FATAL, method.DeclaringType.Name + ": " + method.Name, errorMsg, ex);
					if (MessageOccurred != null)
						MessageOccurred(MessageBoxType.Error, errorMsg, MessageBoxTopic.Default, null);
				}
			}
			else
			{
				// Without a graphical sheet, as after opening a PDF, only the library sheet's
				// parameter object is saved; nothing is saved when no library sheet is current.
				if (CurrentLibrarySheet != null)
				{
					try
					{
						musicLibrary.saveMusicSheetParameterObject(CurrentLibrarySheet);
					}
					catch (Exception ex)
					{
						string errorMsg = strings.PsCoreContainer_UserSaveSettingsError;
						var method = MethodInfo.GetCurrentMethod();
						Logger.DefaultLogger.logError(LogLevel.FATAL, method.DeclaringType.Name + ": " + method.Name, errorMsg, ex);
						if (MessageOccurred != null)
							MessageOccurred(MessageBoxType.Error, errorMsg, MessageBoxTopic.Default, null);
					}
				}
			}
		}

	}
}
