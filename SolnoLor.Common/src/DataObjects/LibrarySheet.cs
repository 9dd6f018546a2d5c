/*
 * Represents one score in the user's library: the file and its metadata, per-instrument playback
 * and display settings, repetition counts, view settings, marked areas and comments. It can be
 * built from a bare file name, which also sets the sheet type from the extension; from a loaded
 * music sheet, copying its titles, instruments, tempo, zoom and repetitions; or from a catalogue
 * piece, copying the title and the joined composer names and setting HasXML to false. All three
 * constructors first run the private one, which sets empty strings and sets HasXML to true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using GalmeTix.Helpers;

namespace SolnoLor.Common.DataObjects
{
	public class LibrarySheet
	{
		// IList seems to have problems with binary serialization on Xamarin.Android
		List<IMarkedArea> markedAreaList = new List<IMarkedArea>();
		/// <summary>
		/// Both lists are created with the object and exposed through getter-only properties, so
		/// callers add and remove items rather than replacing the lists.
		/// </summary>
		List<IComment> commentList = new List<IComment>();

		/// <summary>
		/// Playback and display settings for one instrument within the sheet; instances sort by
		/// name.
		/// </summary>
		public class LibrarySheetInstrument : IComparable
		{
			public LibrarySheetInstrument()
			{
				//set default values
				Highlighted = false;
				// By default the instrument is visible, played back at volume 0.8, followed and
				// pitch-monitored, not highlighted, has no MIDI instrument and is notated in its
				// original form.
				Playback = true;
				Follow = true;
				PitchMonitor = true;
				Visible = true;
				Volume = 0.8f;
				MidiInstrument = MidiInstrument.None;
				NotateFor = TransposingInstrument.Original;
			}

			public string Name { get; set; }

			public bool Follow { get; set; }

			public bool PitchMonitor { get; set; }

			public bool Playback { get; set; }

			public bool Visible { get; set; }

			public float Volume { get; set; }

			public bool Highlighted { get; set; }

			public MidiInstrument MidiInstrument { get; set; }

			public TransposingInstrument NotateFor { get; set; }

			#region "Compare & To String"

			public override string ToString()
			{
				return Name;
			}

			public int CompareTo(Object obj)
			{
				// A null argument sorts before any instrument. Ordinal comparison orders by
				// character code, so "Violin" sorts before "viola". Any other type throws
				// ArgumentException.
				if (obj == null) return 1;
				LibrarySheetInstrument otherLibrarySheetInstument = obj as LibrarySheetInstrument;
				if (otherLibrarySheetInstument != null)
					return string.CompareOrdinal(Name, otherLibrarySheetInstument.Name);
				else
					throw new ArgumentException("Object is no LibrarySheetInstrument");
			}

			#endregion
		}

		public SheetMusicPackage SheetMusicPackage = SheetMusicPackage.None;

		private LibrarySheet()
		{
			Title = string.Empty;
			Filename = string.Empty;
			Composer = string.Empty;
			Lyricist = string.Empty;
			// HasXML starts as true; only the catalogue-piece constructor sets it to false.
			HasXML = true;
		}

		public LibrarySheet(string fileName) : this()
		{
			Filename = fileName;

			// set the type
			if (!string.IsNullOrEmpty(fileName))
			{
				// The extension is lower-cased so "Song.MXL" matches .mxl; an extension not listed
				// leaves MusicSheetType unset.
				var extension = System.IO.Path.GetExtension(Filename).ToLower();
				switch (extension)
				{
					case ".xml":
					case ".musicxml":
						MusicSheetType = MusicSheetType.xml;
						break;
					case ".mxl":
						MusicSheetType = MusicSheetType.mxl;
						break;
					case ".mid":
					case ".midi":
						MusicSheetType = MusicSheetType.mid;
						break;
					case ".pdf":
						MusicSheetType = MusicSheetType.pdf;
						break;
				}
			}

			InstrumentList = new List<LibrarySheetInstrument>();
			RepetitionsValues = new List<int>();
			// LastOpened starts at DateTime.MinValue, and ZoomLevel and BPM start at -1, whereas
			// the music-sheet constructor copies real values into them.
			LastOpened = DateTime.MinValue;
			ZoomLevel = -1;
			BPM = -1;
		}

		public LibrarySheet(IMusicSheet musicSheet) : this()
		{
			// Only the file-name part of the sheet's path is kept, so the folder is dropped.
			Filename = System.IO.Path.GetFileName(musicSheet.Path);

			Title = musicSheet.TitleString;
			Composer = musicSheet.ComposerString;
			Lyricist = musicSheet.LyricistString;
			InstrumentList = new List<LibrarySheetInstrument>();
			LastOpened = DateTime.MinValue;
			// The sheet's PageWidth is what gets stored as the zoom level.
			ZoomLevel = musicSheet.PageWidth;
			BPM = musicSheet.UserStartTempoInBPM;
			Transpose = musicSheet.Transpose;

			foreach (var instrument in musicSheet.IInstruments)
			{
				// Each sheet instrument becomes a new entry with the default settings; only the
				// name, MIDI instrument and notation are copied.
				var iInstument = new LibrarySheetInstrument();
				iInstument.Name = instrument.Name;
				iInstument.MidiInstrument = instrument.MidiInstrumentId;
				iInstument.NotateFor = instrument.NotateFor;

				InstrumentList.Add(iInstument);
			}

			RepetitionsValues = new List<int>();

			foreach (var repetition in musicSheet.IRepetitions)
			{
				// One count per repetition, kept in the sheet's order.
				RepetitionsValues.Add(repetition.UserNumberOfRepetitions);
			}
		}

		public LibrarySheet(MusicPiece musicPiece) : this()
		{
			Title = musicPiece.Title;
			// The composers' names are joined as "A, B". Filename stays empty here, and
			// InstrumentList and RepetitionsValues are not created.
			Composer = String.Join(", ", musicPiece.Composer.Select(c => c.ToString()));
			MusicPieceId = musicPiece.Id;
			HasXML = false;
		}

		#region "Properties"

		private static string createId()
		{
			return DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture);
		}

		public string Title { get; set; }

		public string Filename { get; set; }

		public String Composer { get; set; }

		public bool Favorite { get; set; }

		public bool PreInstalled { get; set; }

		public String Lyricist { get; set; }

		public string IdString { get; set; }

		public string MusicPieceId { get; set; }

		public bool SavedInPracticePreselection { get; set; }

		public IList<LibrarySheetInstrument> InstrumentList { get; private set; }

		public float ZoomLevel { get; set; }

		public float BPM { get; set; }

		public DateTime LastOpened { get; set; }

		public bool Ignored { get; set; }

		public bool HasXML { get; set; }

		public List<int> RepetitionsValues { get; set; }

		public virtual object Image { get; set; }

		public Uri ImagePath { get; set; }

		public bool ImageFromSpotify { get; set; }

		public String ImageDominantColor { get; set; }

		public bool HighlightErrors { get; set; }

		public int Transpose { get; set; }

		public bool IsCustomTitle { get; set; }

		public bool IsCustomTitleBeingEnteredInSearch { get; set; }

		public bool IsTemporary { get; set; }

		public MusicPiece MusicPiece { get; set; }

		public bool Encrypted { get; set; }

		public String DownloadUrl { get; set; }
		public FileSource Source { get; set; }
		public MusicSheetType MusicSheetType { get; set; }

		public string Instruments
		{
			get
			{
				// Joins the names with ", " after sorting the list in place, so reading this
				// property reorders InstrumentList; Violin and Cello give "Cello, Violin".
				var instrumentsString = "";

				var firstInstrument = true;

				// The list is sorted only when it is a List<T>, which is the type every
				// constructor that creates it uses.
				if (InstrumentList is List<LibrarySheetInstrument>)
					((List<LibrarySheetInstrument>)InstrumentList).Sort();

				foreach (var instrument in InstrumentList ?? Enumerable.Empty<LibrarySheetInstrument>())
				{
					if (firstInstrument)
					{
						instrumentsString += instrument.Name;
					}
					else
					{
						instrumentsString += ", " + instrument.Name;
					}

					firstInstrument = false;
				}

				return instrumentsString;
			}
		}

		public List<IMarkedArea> MarkedAreaList => markedAreaList;

		public List<IComment> CommentList => commentList;

		public override string ToString()
		{
			return $"[librarySheet: Filename={Filename}, Title={Title}, Composer={Composer}]";
		}
		#endregion
	}
}
