/*
 * Declares codes for a third board's background handling, genlock sources, hardware profiles and
 * hardware series, with no methods or state. Its GenlockSource has the same name as
 * Zalrafen.Kernel.Sys.DELTACAST.GenlockSource, so a file importing both namespaces must qualify
 * it.
 */
namespace Zalrafen.Kernel.Sys.Matrox {
	
	public enum BackgroundHandling : int {
		
		Invalid = 0,
		
		Wait = 1,
		
		WaitAndCopy = 2,
		
		Color = 3,
		
		Last = 4,
	}
	
	/// <summary>
	/// Despite [Flags], SDIVideoB (5) equals SDIVideoA | Internal, so HasFlag returns true for both
	/// of those on it; compare sources with ==. AnalogBlackBurst is BlackBurst (2) under another
	/// name.
	/// </summary>
	[System.FlagsAttribute()]
	public enum GenlockSource : int {
		
		None = 0,
		
		Internal = 1,
		
		BlackBurst = 2,
		
		AnalogBlackBurst = BlackBurst,
		
		SDIVideoA = 4,
		
		SDIVideoB = 5,
		
		AnalogHighBandTriLevel = 8,
		
		HDSync = 16,
		
		WordClockTTLplus1 = 32,
	}
	
	/// <summary>
	/// Invalid is 0, so an unassigned field reads as Invalid; the same holds for HardwareSerie and
	/// BackgroundHandling.
	/// </summary>
	public enum HardwareProfile : int {
		
		Invalid = 0,
		
		SoftwareOnly = 1,
		
		DSX1000 = 2,
		
		DSX1000IO = 3,
		
		DSX1000FX = 4,
		
		DSXmio = 5,
		
		DSXmiofx = 6,
		
		Helper = 7,
		
		DSX1000DX = 8,
		
		DSXmioDX = 9,
		
		DSXle = 10,
		
		DXBoardOnly = 11,
		
		DSXleDX = 12,
		
		DSXopen = 13,
		
		DSXopenDX = 14,
		
		DSXopenfx = 15,
		
		RTX2 = 16,
		
		RTX2DX = 17,
		
		DSXsd = 18,
		
		DSXsdDX = 19,
		
		MXO = 20,
		
		MXODXwGPUPb = 21,
		
		Reserved16 = 22,
		
		Reserved17 = 23,
		
		DSXlefx = 24,
		
		DSXmioDXwGPUPb = 25,
		
		MXOwGPUPb = 26,
		
		DSXAVCio = 27,
		
		DSXAVCioDX = 28,
		
		MXO2 = 29,
		
		MXO2DX = 30,
	}
	
	public enum HardwareSerie : int {
		
		Invalid = 0,
		
		DSX1000 = 1,
		
		DSX1500 = 2,
		
		DSX2000 = 3,
		
		DSX3000 = 4,
		
		DSXmio5000 = 5,
		
		DSXmio6000 = 6,
		
		DSXmio7000 = 7,
		
		DSXmio8000 = 8,
		
		DSXmio9000 = 9,
		
		Reserved1 = 10,
		
		Reserved2 = 11,
		
		AxioLE = 12,
		
		DSXLE100 = 13,
		
		DSXLE110 = 14,
		
		DSXLE200 = 15,
		
		DSXLE300 = 16,
		
		DSXLE500 = 17,
		
		RTX2 = 18,
		
		DSXopen100 = 19,
		
		DSXopen150 = 20,
		
		DSXopen200 = 21,
		
		DSXopen250 = 22,
		
		DSXopen300 = 23,
		
		DSXopen350 = 24,
		
		DSXLE300C = 25,
		
		DSXLECG = 26,
		
		DSXSD300 = 27,
		
		MXO = 28,
		
		Reserved5 = 29,
		
		DSXSD100 = 30,
		
		DSXmio2_5000 = 31,
		
		DSXmio2_6000 = 32,
		
		DSXmio2_8000 = 33,
		
		Reserved6 = 34,
		
		RTX2LE = 35,
		
		Reserved7 = 36,
		
		DSXAVCio = 37,
		
		DSXLE2CG = 38,
		
		MXO2 = 39,
		
		MXO2Mini = 40,
		
		DSXLE2CG_250 = 41,
	}
}
