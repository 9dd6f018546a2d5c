/*
 * Wraps one factory-created audio input and forwards its sample chunks to the handlers attached to
 * its own DataReceived. Capture starts when the first handler appears and stops when the last one
 * is removed. Level metering is one such handler: setting AudioSourceLevelChanged adds or removes
 * the measurer's calculateLevel on DataReceived, which can itself start or stop capture.
 * setAudioSource must run first, because startCapturing does nothing without a source, and the
 * capturing flag keeps start and stop calls to the source paired.
 */
namespace SolnoLor.Common.Audio
{
    using Delegates;
    using Enums;
    using Exceptions;
    using Interfaces;
    using Logging;
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    public class AudioSourceManager : IAudioSource, IDisposable
    {
        private IAudioSource audioSource;
        private ISolnoLorFactory factory;
        private AudioLevelMeasurer levelMeasurer = new AudioLevelMeasurer();
        private AudioSourceDataDelegate dataReceivedDelegate;

        /// <summary>
        /// Records whether the underlying source was started, so repeated start or stop requests
        /// are not passed on to it.
        /// </summary>
        private bool capturing = false;

        public AudioSourceManager(ISolnoLorFactory factory)
        {
            this.factory = factory;
        }

        /// <summary>
        /// The input names the factory offers, or an empty list when no factory was supplied.
        /// </summary>
        public List<string> AvailableAudioSources
        {
            get
            {
                if (this.factory != null)
                {
                    return this.factory.getAvailableAudioInputs();
                }

                return new List<string>();
            }
        }

        public AudioSourceDataDelegate DataReceived
        {
            get { return this.dataReceivedDelegate; }
            // Because += and -= on this property go through this setter, adding the first handler
            // starts capture and removing the last one, which leaves null, stops it. Adding a
            // further handler also calls startCapturing, which the capturing flag turns into a
            // no-op.
            set
            {
                if (this.dataReceivedDelegate != value)
                {
                    this.dataReceivedDelegate = value;
                    if (this.dataReceivedDelegate != null)
                    {
                        this.startCapturing();
                    }
                    else
                    {
                        this.stopCapturing();
                    }
                }
            }
        }

        /// <summary>
        /// Reports the current source's value, or 0 when no source is set; SampleChunkSize and Name
        /// follow the same pattern with 0 and an empty string.
        /// </summary>
        public int SampleRateInHz
        {
            get
            {
                if (this.audioSource != null)
                {
                    return this.audioSource.SampleRateInHz;
                }

                return 0;
            }
        }

        public int SampleChunkSize
        {
            get
            {
                if (this.audioSource != null)
                {
                    return this.audioSource.SampleChunkSize;
                }

                return 0;
            }
        }

        public string Name
        {
            get
            {
                if (this.audioSource != null)
                {
                    return this.audioSource.Name;
                }

                return string.Empty;
            }
        }

        public AudioSourceLevelChangedDelegate AudioSourceLevelChanged
        {
            get
            {
                return this.levelMeasurer.AudioSourceLevelChanged;
            }

            // Stores the handler on the measurer and then turns metering on or off, so assigning
            // null also removes the measurer from DataReceived.
            set
            {
                bool wasActive = this.levelMeasurer.AudioSourceLevelChanged != null;
                this.levelMeasurer.AudioSourceLevelChanged = value;
                if (wasActive != (value != null))
                {
                    this.measureAudioLevel(value != null);
                }
            }
        }

        /// <summary>
        /// Replaces the current input with a new one from the factory and hooks its chunks to
        /// dataReceived. Returns false with an empty name when there is no factory or the factory
        /// returns null; in the second case the manager is left with no source. selectedName is the
        /// name the new source reports, which need not equal the requested name.
        /// </summary>
        public bool setAudioSource(string name, uint chunkSize, uint samplingFrequency, out string selectedName)
        {
            if (this.factory != null)
            {
                // Detaches forwarding from the old source so its chunks stop reaching this
                // manager's handlers.
                if (this.audioSource != null)
                {
                    this.audioSource.DataReceived -= this.dataReceived;
                    this.stopCapturing();
                    this.audioSource.Dispose();
                }

                this.audioSource = factory.createAudioInput(name, chunkSize, samplingFrequency);

                if (this.audioSource != null)
                {
                    this.audioSource.DataReceived += this.dataReceived;
                    if (this.dataReceivedDelegate != null)
                    {
                        this.startCapturing();
                    }

                    selectedName = this.audioSource.Name;
                    return true;
                }
            }

            selectedName = string.Empty;
            return false;
        }

        public void Dispose()
        {
            // Clearing the handlers goes through the DataReceived setter, which stops capture
            // before the source is disposed.
            this.DataReceived = null;

            if (this.audioSource != null)
            {
                this.audioSource.Dispose();
            }
        }

        public void startCapturing()
        {
            if (this.audioSource != null && !this.capturing)
            {
                this.audioSource.startCapturing();
                capturing = true;
            }
        }

        public void stopCapturing()
        {
            if (this.audioSource != null && this.capturing)
            {
                this.audioSource.stopCapturing();
                capturing = false;
            }
        }

        /// <summary>
        /// Adding the handler can start capture through the DataReceived setter. Removing it leaves
        /// any other handlers in place and stops capture only if none remain.
        /// </summary>
        public void measureAudioLevel(bool active)
        {
            if (active)
            {
                // Binds the short[] overload of calculateLevel, matching the chunks that
                // dataReceived forwards.
                this.DataReceived += this.levelMeasurer.calculateLevel;
            }
            else
            {
                try
                {
                    this.DataReceived -= this.levelMeasurer.calculateLevel;
                }
                catch (Exception e)
                {
                    var method = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(
                        LogLevel.DEBUG,
                        $"{method.DeclaringType.Name}: {method.Name}",
                        e);
                }
            }
        }

        /// <summary>
        /// The last level the measurer computed, which is 0 until metering has measured a chunk.
        /// </summary>
        public float getAudioLevel()
        {
            return this.levelMeasurer.CurrentAudioLevel;
        }

        /// <summary>
        /// Subscribed to the current source; passes each chunk unchanged to every handler on
        /// DataReceived, including the level measurer while metering is on.
        /// </summary>
        private void dataReceived(short[] data)
        {
            if (this.DataReceived != null)
            {
                this.DataReceived(data);
            }
        }
    }
}
