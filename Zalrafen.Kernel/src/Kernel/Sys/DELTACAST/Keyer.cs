using System;
using static Zalrafen.Kernel.Sys.DELTACAST.VHD;

namespace Zalrafen.Kernel.Sys.DELTACAST
{
    /// <summary>
    /// Board-level keyer settings. The board handle is cached when the keyer is constructed, so
    /// every call goes to that handle even though no stream of its own is held.
    /// </summary>
    internal class Keyer : VHDObject
    {

        private Board board;
        private IntPtr boardHandle;

        public Board Board
        {
            get
            {
                return this.board;
            }
        }

        public Keyer(Board board)
            : base("Deltacast Keyer")
        {
            this.board = board;
            this.board.Disposing += board_Disposing;
            // The handle is copied once here. If the board were to reopen later, this keyer would
            // keep the old value. Disposing the board also disposes this keyer.
            this.boardHandle = this.board.Handle;
        }

        void board_Disposing(object sender, EventArgs e)
        {
            this.Dispose();
        }

        /// <summary>
        /// There is no native keyer handle to release, so teardown only unhooks the board event.
        /// </summary>
        protected override void FreeUnmanaged()
        {
            board.Disposing -= board_Disposing;
            base.FreeUnmanaged();
        }

        public bool Enabled
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.ENABLE, out v), "Get ENABLE");
                return (v != 0);
            }
            set
            {
                this.CheckDisposed();
                int v = value ? 1 : 0;
                // Writes 1 or 0. The getter treats any nonzero value as enabled.
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.ENABLE, v), "Set ENABLE");
            }
        }

        /// <summary>
        /// Gets or sets the input for A channel
        /// </summary>
        public KeyerInput InputA
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.INPUT_A, out v), "Get INPUT_A");
                return (KeyerInput)v;
            }
            set
            {
                this.CheckDisposed();
                int v = (int)value;
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.INPUT_A, v), "Set INPUT_A");
            }
        }

        /// <summary>
        /// Gets or sets the input for B channel
        /// </summary>
        public KeyerInput InputB
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.INPUT_B, out v), "Get INPUT_B");
                return (KeyerInput)v;
            }
            set
            {
                this.CheckDisposed();
                int v = (int)value;
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.INPUT_B, v), "Set INPUT_B");
            }
        }

        /// <summary>
        /// Gets or sets the input for Key channel
        /// </summary>
        public KeyerInput InputK
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.INPUT_K, out v), "Get INPUT_K");
                return (KeyerInput)v;
            }
            set
            {
                this.CheckDisposed();
                int v = (int)value;
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.INPUT_K, v), "Set INPUT_K");
            }
        }

        /// <summary>
        /// Gets or sets the video output on the TX0
        /// </summary>
        public KeyerOutput OutputTX0
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.VIDEOOUTPUT_TX0, out v), "Get VIDEOOUTPUT_TX0");
                return (KeyerOutput)v;
            }
            set
            {
                this.CheckDisposed();
                int v = (int)value;
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.VIDEOOUTPUT_TX0, v), "Set VIDEOOUTPUT_TX0");
            }
        }

        /// <summary>
        /// Gets or sets the video output on the TX1
        /// </summary>
        public KeyerOutput OutputTX1
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.VIDEOOUTPUT_TX1, out v), "Get VIDEOOUTPUT_TX1");
                return (KeyerOutput)v;
            }
            set
            {
                this.CheckDisposed();
                int v = (int)value;
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.VIDEOOUTPUT_TX1, v), "Set VIDEOOUTPUT_TX1");
            }
        }

        /// <summary>
        /// Gets or sets the ancillary data output on the TX0
        /// </summary>
        public KeyerOutput AncOutputTX0
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.ANCOUTPUT_TX0, out v), "Get ANCOUTPUT_TX0");
                return (KeyerOutput)v;
            }
            set
            {
                this.CheckDisposed();
                int v = (int)value;
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.ANCOUTPUT_TX0, v), "Set ANCOUTPUT_TX0");
            }
        }

        /// <summary>
        /// Gets or sets the ancillary data output on the TX1
        /// </summary>
        public KeyerOutput AncOutputTX1
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.ANCOUTPUT_TX1, out v), "Get ANCOUTPUT_TX1");
                return (KeyerOutput)v;
            }
            set
            {
                this.CheckDisposed();
                int v = (int)value;
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.ANCOUTPUT_TX1, v), "Set ANCOUTPUT_TX1");
            }
        }

        /// <summary>
        /// Gets or sets the blending mode
        /// ALPHA: A over B using ALPHABLEND_FACTOR<para/>
        /// SHAPE: A if K is maximum, else B<para/>
        /// LUMA: A if luma(K) is greater than threshLUMA (ALPHACLIP_MAX) else B
        /// </summary>
        public KeyerBlendingType BlendingType
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.BLENDING_TYPE, out v), "Get BLENDING_TYPE");
                return (KeyerBlendingType)v;
            }
            set
            {
                this.CheckDisposed();
                int v = (int)value;
                // AlphaBlendFactor only has an effect when this is set to ALPHA, and AlphaClipMax
                // doubles as the luma threshold when it is set to LUMA.
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.BLENDING_TYPE, v), "Set BLENDING_TYPE");
            }
        }

        /// <summary>
        /// Gets or sets the Alpha Clip Min. It is an alpha clip from 0% to 100% (0x00 to 0xFF) used in the alpha blending calculation of the channel.
        /// </summary>
        public int AlphaClipMin
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.ALPHACLIP_MIN, out v), "Get ALPHACLIP_MIN");
                return v;
            }
            set
            {
                this.CheckDisposed();
                int v = value;
                // There is no clamping on this side. Values outside 0x00 to 0xFF are passed to the
                // library as they are.
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.ALPHACLIP_MIN, v), "Set ALPHACLIP_MIN");
            }
        }

        /// <summary>
        /// Gets or sets the Alpha Clip Max. It is an alpha clip from 0% to 100% (0x00 to 0xFF) used in the alpha blending calculation of the channel.
        /// </summary>
        public int AlphaClipMax
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.ALPHACLIP_MAX, out v), "Get ALPHACLIP_MAX");
                return v;
            }
            set
            {
                this.CheckDisposed();
                int v = value;
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.ALPHACLIP_MAX, v), "Set ALPHACLIP_MAX");
            }
        }

        /// <summary>
        /// Gets or sets the Alpha Blend Factor. It is a factor from 0% to 100% (0x00 to 0xFF) used in the alpha blending calculation of the channel.
        /// The level of keyinffinity is applicable only when the alpha blending type is set to 'alpha'
        /// (see ::KeyerProperty::BLENDING_TYPE), and it has no effect when using other blending types.
        /// </summary>
        public int AlphaBlendFactor
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.ALPHABLEND_FACTOR, out v), "Get ALPHABLEND_FACTOR");
                return v;
            }
            set
            {
                this.CheckDisposed();
                int v = value;
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.ALPHABLEND_FACTOR, v), "Set ALPHABLEND_FACTOR");
            }
        }

        /// <summary>
        /// Gets or sets the value indicating to invert the meaning of the K channel.
        /// LUMA and ALPHA : 100% (white) become transparent and 0% (black) become opaque. GPI shapes will apply to the key frame.<para/>
        /// SHAPE : all FULL_KEY (key level=FF) are turned to opaque pixels.
        /// Pixels with other key levels are unchanged. GPI shapes are ignored on the key frame.
        /// </summary>
        public bool InvertKey
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.INVERT_KEY, out v), "Get INVERT_KEY");
                return (v != 0);
            }
            set
            {
                this.CheckDisposed();
                int v = value ? 1 : 0;
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.INVERT_KEY, v), "Set INVERT_KEY");
            }
        }

        /// <summary>
        /// Gets or sets the value which offsets the RX0 video sync relative to the reference signal on the KEYER. 
        /// This property acts as a fine offset (% of a frame) and is useful when a change in the genlock signal and a change in the input signal do not occur at the same time
        /// </summary>
        public int GenlockOffsetRX0
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.RX0_GENLOCK_OFFSET, out v), "Get RX0_GENLOCK_OFFSET");
                return v;
            }
            set
            {
                this.CheckDisposed();
                int v = value;
                // This value is a fraction of a frame, not a count of lines or pixels.
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.RX0_GENLOCK_OFFSET, v), "Set RX0_GENLOCK_OFFSET");
            }
        }

        /// <summary>
        /// Gets or sets the value which offsets the RX1 video sync relative to the reference signal on the KEYER. 
        /// This property acts as a fine offset (% of a frame) and is useful when a change in the genlock signal and a change in the input signal do not occur at the same time
        /// </summary>
        public int GenlockOffsetRX1
        {
            get
            {
                this.CheckDisposed();
                int v;
                VHD.CALL(VHD.VHD_GetKeyerProperty(this.boardHandle, KeyerProperty.RX1_GENLOCK_OFFSET, out v), "Get RX1_GENLOCK_OFFSET");
                return v;
            }
            set
            {
                this.CheckDisposed();
                int v = value;
                VHD.CALL(VHD.VHD_SetKeyerProperty(this.boardHandle, KeyerProperty.RX1_GENLOCK_OFFSET, v), "Set RX1_GENLOCK_OFFSET");
            }
        }


    }
}
