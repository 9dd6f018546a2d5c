using System;
using System.Linq;
using SolnoLor.AudioIO.Interfaces;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Delegates;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore.Graphical;
using SolnoLor.MusicalScore.Graphical.GraphicalInstructions;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.MusicalScoreVisualization;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical.Primitives;

namespace SolnoLor.MainCore
{
	/// <summary>
	/// The display half of the core: the library sheet, the graphical sheet, the display logic and
	/// the rendering manager, and what the user does on the sheet.
	/// </summary>
	public abstract class CoreContainer : global::MainCore.AbstractCoreContainer, ISolnoLorSheetMusicDisplayInterface
	{
		protected IMusicSheetDisplay musicSheetDisplayer;
		protected MusicSheetDisplayLogic musicSheetDisplayLogic;
		protected SheetRenderingManager renderingManager;
		protected GraphicalMusicSheet graphicalMusicSheet;
		protected AnnotationManager annotationManager;
		protected bool leadSheet;
		protected LoopTagType? grabbedLoopTag;

		protected CoreContainer(IMailController sendMail, IProcessingPipeline pipeline, IAudioMetronomePlayer audioMetronomePlayer,
			IAudioPlayer audioPlayer, IMultiAudioFilePlayer audioFilePlayer, ISolnoLorFactory factory, IFontManager tmh,
			ISettings settings, IStatusBarManager statusBar)
			: base(sendMail, pipeline, audioMetronomePlayer, audioPlayer, audioFilePlayer, factory, tmh, settings, statusBar)
		{
			this.annotationManager = new AnnotationManager(this);
		}

		public LibrarySheet CurrentLibrarySheet { get; set; }

		public GraphicalMusicSheetChangedDelegate GraphicalMusicSheetCreated { get; set; }

		/// <summary>
		/// Reads the library sheet, lays it out and shows it.
		/// </summary>
		protected abstract void openLibrarySheet_(LibrarySheet librarySheet);

		/// <summary>
		/// Stores the thumbnail and the user's settings of the current sheet.
		/// </summary>
		protected abstract void saveSheetUserSettings_();

		/// <summary>
		/// Creates the display logic and the rendering manager on the display's renderers; touches
		/// on the sheet come back to the core, cursor positions and pitch monitor results go to the
		/// display logic.
		/// </summary>
		public void initializeMusicSheetDisplay(IMusicSheetDisplay display, ISolnoLorSheetMusicDisplayInterface core, SizeF_2D thumbnailImageSize, bool leadSheet)
		{
			this.leadSheet = leadSheet;
			this.musicSheetDisplayer = display;
			display.createRenderers(thumbnailImageSize, this.tmh);
			// the layout measures texts and symbols with the display's renderer
			MusicSheetCalculator.TextMeasurer = display.Renderer;
			GraphicalLabel.TextMeasurer = display.Renderer;
			FontInfo.initialize(display.Renderer);
			this.renderingManager = new SplitViewSheetRenderingManager(core, display);
			this.renderingManager.setRenderers(display.Renderer as IMusicSheetRenderer, display.PreviewImageRenderer);
			this.renderingManager.Display = display;
			this.renderingManager.UserDisplayInteraction = this.userDisplayInteractionDelegate;
			this.musicSheetDisplayLogic = new MusicSheetDisplayLogic(display, this.renderingManager, core, core, core);

			this.CursorPositionChanged += (client, timestamp, data) => this.musicSheetDisplayLogic.scorePositionChanged(data as CursorPosChangedData);
			this.ModeChanged += (client, mode, previousMode) => this.musicSheetDisplayLogic.modeChanged(mode);
			this.playbackManager.NotesPlaybackEventOccurred += this.musicSheetDisplayLogic.NoteStateManager.playbackEventOccurred;
			if (this.processingPipeline != null)
			{
				this.processingPipeline.IpmCalculationFinished += this.musicSheetDisplayLogic.NoteStateManager.ipmCalculationIterationFinished;
			}
		}

		#region ISolnoLorClient_partLibrary

		public void openLibrarySheet(LibrarySheet librarySheet)
		{
			this.commandQueue.add(() =>
			{
				this.IsBusy = true;
				this.saveSheetUserSettings_();
				this.openLibrarySheet_(librarySheet);
				if (this.leadSheet && this.graphicalMusicSheet != null)
				{
					this.graphicalMusicSheet.LeadSheet = true;
					this.recalculateGraphicalMusicSheet();
				}
				this.IsBusy = false;
			});
		}

		public void verifyLibrarySheet(LibrarySheet musicSheet)
		{
			// an open sheet whose library entry changed is read again
			if (musicSheet != null && musicSheet == this.CurrentLibrarySheet)
			{
				this.openLibrarySheet(musicSheet);
			}
		}

		public void closeLibrarySheet()
		{
			this.commandQueue.add(() =>
			{
				this.saveSheetUserSettings_();
				this.closeMusicSheet_();
				this.musicSheetDisplayLogic?.closeCurrentMusicSheet();
				this.graphicalMusicSheet = null;
				this.CurrentLibrarySheet = null;
			});
		}

		public void removeMusicSheetFromLib(LibrarySheet musicSheet)
		{
			// the open sheet is closed before the library drops it
			if (musicSheet != null && musicSheet == this.CurrentLibrarySheet)
			{
				this.closeLibrarySheet();
			}
		}

		#endregion

		#region ISolnoLorClient

		public void queryResult(QueryType type, object result, object data)
		{
			this.commandQueue.add(() =>
			{
				switch (type)
				{
					case QueryType.ClefChange:
						this.changeClef(data as GraphicalClefInstruction, (string)result);
						break;
					default:
						this.annotationManager.QueryResult(type, result, data);
						break;
				}
			});
		}

		/// <summary>
		/// Puts the chosen clef (the clef chooser's key) in place of the tapped one and lays the
		/// sheet out again.
		/// </summary>
		protected void changeClef(GraphicalClefInstruction graphicalClef, string clefKey)
		{
			ClefInstruction newClef;
			switch (clefKey)
			{
				case "CclefA": newClef = new ClefInstruction(ClefEnum.C, 0, 3); break;
				case "CclefT": newClef = new ClefInstruction(ClefEnum.C, 0, 4); break;
				case "Fclef": newClef = new ClefInstruction(ClefEnum.F, 0, 4); break;
				case "GclefOctave": newClef = new ClefInstruction(ClefEnum.G, -1, 2); break;
				case "GclefOctaveUp": newClef = new ClefInstruction(ClefEnum.G, 1, 2); break;
				default: newClef = new ClefInstruction(ClefEnum.G, 0, 2); break;
			}
			SourceStaffEntry staffEntry = graphicalClef.ClefInstruction.Parent;
			newClef.Parent = staffEntry;
			staffEntry.Instructions[staffEntry.Instructions.IndexOf(graphicalClef.ClefInstruction)] = newClef;
			this.recalculateGraphicalMusicSheet();
		}

		public void requestTool(PsTool newTool)
		{
			this.commandQueue.add(() => this.Tool = newTool);
		}

		public void requestLeadSheet(bool leadSheet)
		{
			this.commandQueue.add(() =>
			{
				this.leadSheet = leadSheet;
				if (this.graphicalMusicSheet != null)
				{
					this.graphicalMusicSheet.LeadSheet = leadSheet;
					this.recalculateGraphicalMusicSheet();
				}
			});
		}

		public string getKeyFromHalftone(int halftone)
		{
			Pitch pitch = Pitch.getPitch(halftone);
			return pitch.FundamentalNote.ToString() + Pitch.getAccidentalAsString(pitch.Accidental);
		}

		#endregion

		#region IMusicSheetDisplayManager

		public bool LockDisplayToCursor
		{
			get { return this.musicSheetDisplayLogic != null && this.musicSheetDisplayLogic.LockDisplayToCursor; }
		}

		public void requestLockDisplayToCursor(bool locked)
		{
			this.commandQueue.add(() =>
			{
				if (this.musicSheetDisplayLogic != null)
				{
					this.musicSheetDisplayLogic.LockDisplayToCursor = locked;
				}
			});
		}

		public void recalculateGraphicalMusicSheet()
		{
			if (this.graphicalMusicSheet == null)
			{
				return;
			}
			lock (this.renderingManager)
			{
				this.renderingManager.clearBackbuffers();
				this.graphicalMusicSheet.reCalculate();
				this.musicSheetDisplayLogic.recalculateSheetOccurred();
			}
		}

		public void redrawGraphicalMusicSheet(bool enforceRedrawOfMusicSystems = false)
		{
			if (this.graphicalMusicSheet == null)
			{
				return;
			}
			if (enforceRedrawOfMusicSystems)
			{
				this.graphicalMusicSheet.enforceRedrawOfMusicSystems();
			}
			this.renderingManager.redraw();
		}

		public void adaptSystemBreaksToPageWidth()
		{
			if (this.graphicalMusicSheet != null)
			{
				this.musicSheetDisplayLogic.adaptSystemBreaksToDisplayWidth();
			}
		}

		public void scrollPageUp()
		{
			this.renderingManager?.setYOffset(this.renderingManager.OffsetY - this.renderingManager.heightWithoutTopBottomBarsInUnits(), true);
		}

		public void scrollPageDown()
		{
			this.renderingManager?.setYOffset(this.renderingManager.OffsetY + this.renderingManager.heightWithoutTopBottomBarsInUnits(), true);
		}

		public void goToMeasure(int value)
		{
			SourceMeasure measure = this.findMeasure(value);
			if (measure != null && this.graphicalMusicSheet != null)
			{
				this.musicSheetDisplayLogic.moveToMeasure(this.graphicalMusicSheet.getGraphicalFromSourceMeasure(measure)[0]);
			}
		}

		public void singleTouchDisable(bool disable)
		{
			this.renderingManager.SingleTouchDisabled = disable;
		}

		public void doubleTouchDisable(bool disable)
		{
			this.renderingManager.DoubleTouchDisabled = disable;
		}

		#endregion

		#region AbstractCoreContainer

		/// <summary>
		/// The notes of the graphical sheet take the new key only when it is laid out again.
		/// </summary>
		protected override void transpose(int halfTones)
		{
			base.transpose(halfTones);
			this.recalculateGraphicalMusicSheet();
		}

		/// <summary>
		/// A part shown or hidden lays the sheet out again; a highlight redraws the systems.
		/// </summary>
		protected override void setInstrumentParameter(int instrumentId, InstrumentParameters parameter, object value)
		{
			base.setInstrumentParameter(instrumentId, parameter, value);
			if (parameter == InstrumentParameters.Visible)
			{
				this.recalculateGraphicalMusicSheet();
			}
			else if (parameter == InstrumentParameters.Highlight)
			{
				this.redrawGraphicalMusicSheet(true);
			}
		}

		public override void render()
		{
			this.renderingManager?.render();
		}

		public override void freeMemory()
		{
			this.renderingManager?.freeMemory();
		}

		/// <summary>
		/// A tap on a clef asks the user for another clef; any other tap moves the start marker to
		/// the nearest entry. With the loop on, a touch on the start or end marker grabs it, the
		/// finger drags it from entry to entry, and where the finger is lifted the loop starts or ends.
		/// </summary>
		protected override void handleUserDisplayInteraction(PointF_2D relativePositionOnDisplay, PointF_2D positionOnMusicSheet, InteractionType type)
		{
			AdvancedMusicSheet sheet = this.graphicalMusicSheet as AdvancedMusicSheet;
			if (sheet == null)
			{
				return;
			}
			switch (type)
			{
				case InteractionType.TouchDown:
					this.grabbedLoopTag = !this.Loop ? (LoopTagType?)null
						: sheet.SelectionStartSymbol?.PositionAndShape.liesInsideBorders(positionOnMusicSheet) == true ? LoopTagType.StartTag
						: sheet.SelectionEndSymbol?.PositionAndShape.liesInsideBorders(positionOnMusicSheet) == true ? LoopTagType.EndTag
						: (LoopTagType?)null;
					return;
				case InteractionType.Move:
					if (this.grabbedLoopTag == LoopTagType.StartTag)
					{
						sheet.trySetSelectionStart(positionOnMusicSheet);
						this.renderingManager.redraw();
					}
					else if (this.grabbedLoopTag == LoopTagType.EndTag)
					{
						GraphicalStaffEntry entry = sheet.getNearestGraphicalObject<GraphicalStaffEntry>(positionOnMusicSheet, 10, 10);
						if (entry != null)
						{
							this.setEndPosition(entry.getAbsoluteTimestamp());
						}
					}
					return;
				case InteractionType.TouchUp:
					if (this.grabbedLoopTag == LoopTagType.StartTag)
					{
						this.setStartPosition(this.musicSheet.SelectionStart);
					}
					this.grabbedLoopTag = null;
					return;
				case InteractionType.SingleTouch:
					break;
				default:
					return;
			}
			GraphicalClefInstruction clef = sheet.tryGetClickedClef(positionOnMusicSheet);
			if (clef != null)
			{
				this.QueryRequested?.Invoke(QueryType.ClefChange, clef);
				return;
			}
			sheet.trySetSelectionStart(positionOnMusicSheet);
			this.setStartPosition(this.musicSheet.SelectionStart);
		}

		protected override void setStartPosition(Fraction newStartPosition)
		{
			if (this.musicSheet == null)
			{
				return;
			}
			if (this.graphicalMusicSheet is AdvancedMusicSheet sheet)
			{
				sheet.setSelectionStartSymbol(newStartPosition);
			}
			else
			{
				this.musicSheet.SelectionStart = newStartPosition;
			}
			if (this.RunningState == PsState.Running)
			{
				this.stop_();
			}
			this.reset_();
			this.renderingManager?.redraw();
		}

		public override void requestStartPosition(Fraction newStartPosition)
		{
			this.commandQueue.add(() => this.setStartPosition(newStartPosition));
		}

		public override void requestStartPosition(int MeasureNumber)
		{
			this.commandQueue.add(() =>
			{
				SourceMeasure measure = this.findMeasure(MeasureNumber);
				if (measure != null)
				{
					this.setStartPosition(measure.AbsoluteTimestamp);
				}
			});
		}

		public override void requestEndPosition(Fraction newEndPosition)
		{
			this.commandQueue.add(() => this.setEndPosition(newEndPosition));
		}

		public override void requestEndPosition(int MeasureNumber)
		{
			this.commandQueue.add(() =>
			{
				SourceMeasure measure = this.findMeasure(MeasureNumber);
				if (measure != null)
				{
					this.setEndPosition(Fraction.plus(measure.AbsoluteTimestamp, measure.Duration));
				}
			});
		}

		/// <summary>
		/// The end marker is where a loop turns back; null removes it.
		/// </summary>
		protected void setEndPosition(Fraction newEndPosition)
		{
			if (this.musicSheet == null)
			{
				return;
			}
			if (this.graphicalMusicSheet is AdvancedMusicSheet sheet)
			{
				sheet.setSelectionEndSymbol(newEndPosition);
			}
			else
			{
				this.musicSheet.SelectionEnd = newEndPosition;
			}
			this.renderingManager?.redraw();
		}

		/// <summary>
		/// The go-to-measure dialog sends the measure's zero-based index in the sheet.
		/// </summary>
		protected SourceMeasure findMeasure(int measureIndex)
		{
			return this.musicSheet?.SourceMeasures.ElementAtOrDefault(measureIndex);
		}

		#endregion
	}
}
