/*
 * Runs a stereo mastering chain one frame at a time and meters the result. MasterEngine.Configure
 * turns a normalized 0..1 parameter array into target values and sub-processor settings. Process
 * ramps toward those targets and passes each frame through tone, EQ, DeEsser, BandDynamics,
 * compression, width, bass mono and drive. It then writes the frame into a short delay line, so
 * the limiter sees peaks before they leave. The loudness-match gains only change inside Configure,
 * so Configure must keep being called for the matched compare to track. MasterMeter takes frames
 * on its own, and both classes use TruePeakDetector for peaks between samples.
 */
using System;
using System.Globalization;


namespace ArkMaster {
		
		/// <summary>
		/// Holds per-channel filter state, so one instance serves one stereo stream and Process
		/// must be called once per frame, in order.
		/// </summary>
		internal sealed class MasterEngine {
		/// <summary>
		/// Index layout: 13..24 are four stem triples of gain, tone and compression. 40..43 are the
		/// stem balances. 46..54 are three band triples of compression, limit and width. Value,
		/// Display and Unit all branch on these ranges.
		/// </summary>
		internal const int StemStart=13;
		internal const int DeEss=25, DeEssFrequency=26;
		internal const int LoudnessTarget=27,Eq1=28,Eq2=31,Threshold=34,CompAttack=35,CompRelease=36;
		internal const int Parallel=37,BassMono=38,LimiterRelease=39,StemBalance=40,LowCrossover=44,HighCrossover=45,BandStart=46;
		internal const float TruePeakMargin=0.3f;
		/// <summary>
		/// Linear factor for 0.3 dB (about 0.966), applied to the ceiling only when detection
		/// between samples is on.
		/// </summary>
		private static readonly float TruePeakReserve=Gain(-TruePeakMargin);
		internal static readonly string[]Names={"Drive","Graves","Agudos","Comp.","Teto","Original","Sub","Medios","Estereo","Dither",
			"Stems","Pico4x","Nivel AB","V ganho","V tom","V comp","D ganho","D tom","D comp","B ganho","B tom","B comp","I ganho","I tom","I comp","De-ess","Freq S","Meta",
			"EQ1 Hz","EQ1 dB","EQ1 Q","EQ2 Hz","EQ2 dB","EQ2 Q","Limiar","Ataque","Recup.","Paralel","Mono Hz","Lim rec",
			"V bal","D bal","B bal","I bal","Div low","Div hi","Low cmp","Low lim","Low wid","Mid cmp","Mid lim","Mid wid","Hi comp","Hi lim","Hi wid"};
		// EQ1 spans 40 Hz to 1.6 kHz, EQ2 220 Hz to 18 kHz, both with +/-6 dB and Q from 0.35 to 3.55.
		internal static readonly float[]Defaults={.5f,.5f,.5f,0,.8f,0,0,.5f,.5f,0,0,0,0,.5f,.5f,0,.5f,.5f,0,.5f,.5f,0,.5f,.5f,0,0,.35f,.5555556f,.125f,.5f,.203125f,.52f,.5f,.203125f,.625f,.30555555f,.16666667f,1f,0f,.16666667f,.5f,.5f,.5f,.5f,.2777778f,.30769232f,0f,.5f,.5f,0f,.5f,.5f,0f,.5f,.5f};
		private readonly double rate,smoothing,lowStep,highStep;
		private double attack,release,limiterRelease,thresholdPower;
		private float thresholdDb,mono,targetMono;
		private double monoState,monoStep;

		/// <summary>
		/// The delay lines hold processed and original frames for Latency frames. peaks and
		/// peakFrames form a ring-buffered decreasing queue of size Latency+1, whose head is the
		/// largest level in the look-ahead window.
		/// </summary>
		private readonly float[]left,right,dryLeft,dryRight,peaks;private readonly long[]peakFrames;
		private int position,head,count;private long frame;
		private double lowLeft,lowRight,highLeft,highRight,envelope;
		private float low,high,compression,bypass;
		private float targetLow,targetHigh,targetComp,targetBypass;
		private readonly double subStep,midLowStep,midHighStep;
		private double subL,subR,midLowL,midHighL,midHighR,midLowR;
		private float sub,mid,targetSub,targetMid;
		private float ditherStep;
		private bool detectBetweenSamples,compareMatched;
		private readonly TruePeakDetector peakDetector;
		private readonly DeEsser deEsser;
		private readonly ParametricBand eq1,eq2;
		private readonly double matchStep;
		private double dryPower,wetPower;

		private float parallel=1,targetParallel=1;
		private float drive=1,ceiling=Gain(-1),limiter=1,targetDrive=1,targetCeiling=Gain(-1),width=1,targetWidth=1;
		internal readonly BandDynamics Bands;
		private float dryMatch=1,wetMatch=1,targetDryMatch=1,targetWetMatch=1;
		/// <summary>
		/// Xorshift state must be nonzero, because a zero state stays zero and the dither noise
		/// would vanish.
		/// </summary>
		private uint random=0x27182818;
		internal float AnalysisLeft{get;private set;}internal float AnalysisRight{get;private set;}
		internal float DeEssReduction{get{return deEsser.Reduction;}}

		internal MasterEngine(double rate){this.rate=rate;
		// Look-ahead is 5 ms rounded, at least one frame; at 48 kHz that is 240 frames.
		left=new float[Math.Max(1,(int)Math.Round(rate*.005))];
			right=new float[left.Length];dryLeft=new float[left.Length];dryRight=new float[left.Length];
			peaks=new float[left.Length+1];peakFrames=new long[peaks.Length];
			smoothing=Step(.015);attack=Step(.025);release=Step(.100);
			// One-pole step 1-exp(-2*pi*f/rate); at 48 kHz the 140 Hz corner gives about 0.018.
			lowStep=1-Math.Exp(-2*Math.PI*140/rate);
			highStep=1-Math.Exp(-2*Math.PI*5000/rate);
			subStep=1-Math.Exp(-2*Math.PI*22/rate);midLowStep=1-Math.Exp(-2*Math.PI*350/rate);
			midHighStep=1-Math.Exp(-2*Math.PI*1800/rate);
			matchStep=Step(.8);
			peakDetector=new TruePeakDetector(rate);
			deEsser=new DeEsser(rate);
			eq1=new ParametricBand(rate);
			eq2=new ParametricBand(rate);
			Bands=new BandDynamics(rate);
		}

				internal int Latency{get{return left.Length;}}internal float LimiterGain{get {return limiter;}}

		internal static float Gain(float db){return(float)Math.Pow(10,db/20);}
		internal static float Db(double amplitude){return(float)(20*Math.Log10(Math.Max(amplitude,1e-8)));}
		/// <summary>
		/// One-pole coefficient for a time constant in seconds; at 48 kHz a 15 ms constant gives
		/// 1-exp(-1/720), about 0.00139.
		/// </summary>
		private double Step(double seconds){return 1-Math.Exp(-1/(rate*seconds));}

		/// <summary>
		/// Maps a normalized value to display units. For example, LoudnessTarget at its default
		/// 0.5555556 gives -24+10 = -14.0 LUFS. Switches and other unlisted indices return the
		/// value unchanged.
		/// </summary>
		internal static float Value(int index,float normalized){
			if(index>=BandStart){int local=(index-BandStart)%3;return local==0?normalized*100:local==1?normalized*48-48:normalized*200;}
			if(index>=StemStart&&index<DeEss){int local=(index-StemStart)%3;return local==0?normalized*24-12:local==1?normalized*6-3:normalized*100;}
			switch(index){
				case 0:return normalized*24-12;
				case 1:case 2:case 7:return normalized*6-3;
				case 3:return normalized*100;
				case 4:return normalized*5-5;
				case 8:return normalized*200;
				case DeEss:return normalized*100;
				case DeEssFrequency:return 4000+normalized*6000;
				case LoudnessTarget:return(float)Math.Round(-24+normalized*18,1);
				case Eq1:return 40*(float)Math.Pow(40,normalized);
				case Eq2:return 220*(float)Math.Pow(81.81818181818181,normalized);
				case 29:case 32:return normalized*12-6;
				case 30:case 33:return .35f+3.2f*normalized;
				case Threshold:return -48+normalized*48;
				// The compressor uses a gentle 3-75 ms attack window.
				case CompAttack:return 3+normalized*72;
				case CompRelease:case LimiterRelease:return 30+normalized*420;
				case Parallel:return normalized*100;
				// Values below 0.005 return 0, which Configure and Display treat as off; otherwise
				// the result is 30 to 220 Hz.
				case BassMono:return normalized<.005f?0:30+normalized*190;
				case LowCrossover:return 50+normalized*360;
				case HighCrossover:return 1100+normalized*5200;
				default:return normalized;
			}
		}

		/// <summary>
		/// Only sets targets, so gains ramp inside Process. Tone gains are stored as linear gain
		/// minus one, so 0 dB adds nothing: p[1]=1 gives +3 dB, which is 1.4125, stored as 0.4125.
		/// </summary>
		internal void Configure(float[]p,bool hostBypass,bool offline=false,bool monitorBands=false){
			targetDrive=Gain(Value(0,p[0]));targetLow=Gain(Value(1,p[1]))-1;targetHigh=Gain(Value(2,p[2]))-1;
		targetComp=p[3];targetCeiling=Gain(Value(4,p[4]));targetBypass=hostBypass||p[5]>=.5f?1f:0f;
			targetSub=p[6]>=.5f?1:0;targetMid=Gain(Value(7,p[7]))-1;
		targetWidth=Value(8,p[8])*.01f;
			// The two quantization steps match the 24 bit and 16 bit labels Display shows for this
			// parameter.
			ditherStep=p[9]<.25f?0:p[9]<.75f?1.1920929e-7f:3.0517578e-5f;
			detectBetweenSamples=p[11]>=.5f;
			deEsser.Configure(p[DeEss],Value(DeEssFrequency,p[DeEssFrequency]));
			Bands.Configure(p,monitorBands);
			eq1.Configure(Value(Eq1,p[Eq1]),Value(29,p[29]),Value(30,p[30]));
			eq2.Configure(Value(Eq2,p[Eq2]),Value(32,p[32]),Value(33,p[33]));
			thresholdDb=Value(Threshold,p[Threshold]);thresholdPower=Math.Pow(10,thresholdDb/10);
			attack=Step(Value(CompAttack,p[CompAttack])*.001);
			release=Step(Value(CompRelease,p[CompRelease])*.001);limiterRelease=Step(Value(LimiterRelease,p[LimiterRelease])*.001);
			// When bass mono is off, monoStep keeps its previous cutoff while mono ramps down to
			// zero.
			targetParallel=p[Parallel];var monoHz=Value(BassMono,p[BassMono]);targetMono=monoHz==0?0:1;
			if(monoHz>0)monoStep=1-Math.Exp(-2*Math.PI*monoHz/rate);
			// Host bypass and offline rendering disable the matched compare; offline also resets
			// the applied match gains at once.
			compareMatched=p[12]>=.5f&&!hostBypass&&!offline;
			if(offline){dryMatch=wetMatch=1;}
			// Only the louder side is turned down, never below 0.125. If wet power is four times
			// dry, dry stays 1 and wet gets sqrt(0.25) = 0.5. With very small powers, the previous
			// targets are kept.
			if(compareMatched&&Math.Min(dryPower,wetPower)>1e-7){
				targetDryMatch=(float)Math.Max(.125,Math.Min(1,Math.Sqrt(wetPower/dryPower)));
				targetWetMatch=(float)Math.Max(.125,Math.Min(1,Math.Sqrt(dryPower/wetPower)));
			}else if(!compareMatched)targetDryMatch=targetWetMatch=1;
		}

		internal static string Display(int i,float value){
			if(i==5||i==6||i>=10&&i<StemStart)return value>=.5f?"On":"Off";
			if(i==9)return value<.25f?"Off":value<.75f?"24 bit":"16 bit";
			if(i==DeEssFrequency)return(Value(i,value)/1000).ToString("0.0",CultureInfo.InvariantCulture);
			if(i==BassMono&&Value(i,value)==0)return"Off";
			if(i>=StemBalance&&i<LowCrossover){
				// Balance shows as pan percent: 0.25 gives -50, displayed as "50 L".
				int pan=(int)Math.Round((value*2-1)*100);
				return pan==0?"Centro":Math.Abs(pan)+(pan<0?" L":" R");
			}
			return Value(i,value).ToString("0.0",CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// The checks run in order, so earlier indices take their unit before the broader ranges
		/// below.
		/// </summary>
		internal static string Unit(int i){
			if(i==3||i==8||i==DeEss||i==Parallel||(i>=StemStart&&i<DeEss&&(i-StemStart)%3==2))return"%";
			if(i==5||i==6||i>=9&&i<StemStart)return"";if(i==DeEssFrequency)return"kHz";if(i==LoudnessTarget)return"LUFS";
			if(i==BassMono||i==Eq1||i==Eq2||i==LowCrossover||i==HighCrossover)return"Hz";
			if(i>=BandStart)return(i-BandStart)%3==1?"dB":"%";
			if(i==30||i==33)return"";
			if(i==CompAttack||i==CompRelease||i==LimiterRelease)return"ms";
			if(i>=StemBalance)return"";
			return i==4?"dBFS":"dB";
		}

		/// <summary>
		/// Moves current a fixed fraction toward target each frame, and snaps to it within 1e-6, or
		/// once the step is too small to change a float, so ramps end exactly.
		/// </summary>
		private void Smooth(ref float current,float target){
			float next=current+(float)((target-current)*smoothing);
			current=next==current||Math.Abs(next-target)<1e-6f?target:next;
		}

		// One-pole shelving sections. Subtracting a sub-bass low-pass
		// provides its high-pass action without adding a parallel path.
		private float Tone(float sample,ref double bass,ref double treble,ref double subState,ref double midLow,ref double midHigh){
			// The treble term is the signal minus its 5 kHz low-pass. The mid term is the 1800 Hz
			// low-pass minus the 350 Hz one. Each band is scaled by its gain-minus-one.
			subState+=(sample-subState)*subStep;sample-=sub*(float)subState;
			bass+=(sample-bass)*lowStep;treble+=(sample-treble)*highStep;
			midLow+=(sample-midLow)*midLowStep;midHigh+=(sample-midHigh)*midHighStep;
			return sample+low*(float)bass+high*(sample-(float)treble)+mid*(float)(midHigh-midLow);
		}

		// Xorshift noise; two draws per sample give triangular dither.
		private float Noise(){random^=random<<13;random^=random>>17;random^=random<<5;return(random>>8)*(1f/16777216f);}
		/// <summary>
		/// Works in units of ditherStep and clamps to the signed integer range. At the 16-bit step,
		/// q stays within -32768..32767, so output stays between -1 and 1-step.
		/// </summary>
		private float Quantize(float sample){
			var q=Math.Round(sample/ditherStep+Noise()-Noise());
			return(float)(Math.Max(-1/ditherStep,Math.Min(1/ditherStep-1,q))*ditherStep);
		}

		/// <summary>
		/// Returns the frame given Latency calls earlier. originalL/R go through a matching delay,
		/// so the bypass crossfade stays time-aligned.
		/// </summary>
		internal void Process(float inputL,float inputR,float originalL,float originalR,out float outputL,out float outputR){
			Smooth(ref drive,targetDrive);Smooth(ref low,targetLow);Smooth(ref high,targetHigh);
			Smooth(ref compression,targetComp);Smooth(ref ceiling,targetCeiling);Smooth(ref bypass,targetBypass);
			Smooth(ref sub,targetSub);Smooth(ref mid,targetMid);Smooth(ref width,targetWidth);Smooth(ref parallel,targetParallel);Smooth(ref mono,targetMono);
			float fullL=Tone(inputL,ref lowLeft,ref highLeft,ref subL,ref midLowL,ref midHighL);
			float fullR=Tone(inputR,ref lowRight,ref highRight,ref subR,ref midLowR,ref midHighR);
			eq1.Process(ref fullL,ref fullR);eq2.Process(ref fullL,ref fullR);deEsser.Process(ref fullL,ref fullR);Bands.Process(ref fullL,ref fullR);
			double power=((double)fullL*fullL+(double)fullR*fullR)*.5;
			// The power envelope uses the attack step while rising and the release step while
			// falling.
			envelope+=(power-envelope)*(power>envelope?attack:release);
			float gain=1;
			// Reduction is 0.4 dB per dB over threshold, times compression, capped at 6 dB, then
			// blended by parallel. At 10 dB over and full compression this gives 4 dB, a gain of
			// 0.631; with parallel at 0.5 the gain is 0.8155.
			if(compression>0&&parallel>0&&envelope>thresholdPower){
				var over=Math.Max(0,(float)(10*Math.Log10(envelope))-thresholdDb);
				gain+=parallel*(Gain(-Math.Min(6,over*compression*.4f))-1);
			}
			fullL*=gain;fullR*=gain;
			// Width is a pure stereo-difference control: Mid always remains
			// unchanged, including at the minimum and maximum settings.
			var widen=(fullL-fullR)*.5f*(width-1);fullL+=widen;fullR-=widen;
			// Removes the low-passed side signal from both channels in opposite sign, leaving the
			// bass below the cutoff centered. The state resets once mono reaches zero.
			if(mono>0){monoState+=(((double)fullL-fullR)*.5-monoState)*monoStep;fullL-=(float)(monoState*mono);fullR+=(float)(monoState*mono);}else monoState=0;
			// Metering follows the processed source, before drive.
			AnalysisLeft=fullL;AnalysisRight=fullR;
			fullL*=drive;fullR*=drive;
			// Stereo-linked sample peak, raised to the interpolated peak when detection between
			// samples is on.
			var raw=Math.Max(Math.Abs(fullL),Math.Abs(fullR));
			peakDetector.Store(fullL,fullR);
			if(detectBetweenSamples)raw=Math.Max(raw,peakDetector.Reconstruct());

			// Expires the head once it is older than the window; one expiry per call is enough
			// because one frame enters per call. Tail entries no larger than the new level are
			// dropped, which keeps the queue decreasing.
			if(count>0&&peakFrames[head]<frame-Latency){head=(head+1)%peaks.Length;count--;}
			while(count>0&&peaks[(head+count-1)%peaks.Length]<=raw)count--;
			var tail=(head+count)%peaks.Length;peaks[tail]=raw;peakFrames[tail]=frame++;count++;

			var target=detectBetweenSamples?ceiling*TruePeakReserve:ceiling;
			// Gain needed for the loudest level still ahead of the outgoing frame: a 0.891 ceiling
			// against a 1.2 peak gives about 0.743. The gain drops at once and rises only at the
			// release rate.
			var needed=Math.Min(1,target/Math.Max(peaks[head],1e-8f));
			// Single stereo gain state: left and right cannot move independently.
			limiter=Math.Min(needed,limiter+(float)((1-limiter)*limiterRelease));
			outputL=left[position]*limiter;outputR=right[position]*limiter;
			// Powers of the delayed dry frame and the limited wet frame, smoothed over 0.8 s, feed
			// the match targets computed in Configure.
			var dry=(double)dryLeft[position]*dryLeft[position]+(double)dryRight[position]*dryRight[position];
			var wet=(double)outputL*outputL+(double)outputR*outputR;
			dryPower+=(dry-dryPower)*matchStep;wetPower+=(wet-wetPower)*matchStep;
			Smooth(ref dryMatch,targetDryMatch);Smooth(ref wetMatch,targetWetMatch);
			outputL*=wetMatch;outputR*=wetMatch;
			// Dither runs before the crossfade with the delayed dry signal, and is skipped in the
			// matched compare and once fully bypassed.
			if(ditherStep>0&&bypass<1&&!compareMatched){outputL=Quantize(outputL);outputR=Quantize(outputR);}
			outputL=outputL*(1-bypass)+dryLeft[position]*bypass*dryMatch;outputR=outputR*(1-bypass)+dryRight[position]*bypass*dryMatch;

			// Written after the same slot was read, which makes the delay exactly Latency frames.
			left[position]=fullL;right[position]=fullR;
			dryLeft[position]=originalL;dryRight[position]=originalR;
			if(++position==left.Length)position=0;
		}
	}

	/// <summary>
	/// Measures loudness in 100 ms blocks of weighted energy. Call Push once per frame; Reset
	/// clears all history.
	/// </summary>
	internal sealed class MasterMeter {
		private struct Filter {
			internal double B0,B1,B2,A1,A2;private double state1,state2;
			internal void Reset(){state1=state2=0;}
			/// <summary>
			/// Transposed direct-form II biquad; state1 and state2 carry partial sums into the next
			/// sample.
			/// </summary>
			internal double Process(double sample){var output=B0*sample+state1;state1=B1*sample-A1*output+state2;state2=B2*sample-A2*output;return output;}
		}
		private readonly TruePeakDetector detector;
		private float peak;
		private Filter shelfL,shelfR,cutL,cutR;
		/// <summary>
		/// hop is the frame count of one block. position and filled index the 30-block ring, and
		/// hops paces integrated updates.
		/// </summary>
		private readonly int hop;private readonly int integratedInterval;private int samples,position,filled,hops;
		private double energy,stereoL,stereoR,cross;
		private readonly double[]powers=new double[30];
		/// <summary>
		/// Histogram of gated blocks in 0.1 LU bins starting at -70; the 1201 bins reach +50, and
		/// louder blocks fall into the last bin.
		/// </summary>
		private readonly double[]sums=new double[1201];
		private readonly long[]blocks=new long[1201];
		private long totalBlocks;private double totalEnergy;
		/// <summary>
		/// Volatile, so a reader on another thread sees each published value.
		/// </summary>
		internal volatile float Momentary=float.NegativeInfinity,ShortTerm=float.NegativeInfinity,Integrated=float.NegativeInfinity,TruePeak=float.NegativeInfinity,Correlation;
		internal float CurrentPeak{get{return Math.Max(TruePeak,MasterEngine.Db(peak));}}

		internal MasterMeter(double rate,int integratedInterval=10){hop=(int)Math.Round(rate/10);this.integratedInterval=integratedInterval;
			detector=new TruePeakDetector(rate);
			// A high shelf followed by a high-pass, both bilinear biquads prewarped with tan. The
			// cut filter's 1,-2,1 numerator puts both zeros at DC.
			var tanH=Math.Tan(Math.PI*1681.974450955533/rate);var vh=Math.Pow(10,3.999843854973/20);
			var vb=Math.Pow(vh,0.4996667741545416);var qh=0.7071752369554196;var nh=1+tanH/qh+tanH*tanH;
			shelfL=shelfR=new Filter{B0=(vh+vb*tanH/qh+tanH*tanH)/nh,B1=2*(tanH*tanH-vh)/nh,B2=(vh-vb*tanH/qh+tanH*tanH)/nh,A1=2*(tanH*tanH-1)/nh,A2=(1-tanH/qh+tanH*tanH)/nh};
			var tanP=Math.Tan(Math.PI*38.13547087602444/rate);var qp=0.5003270373238773;var np=1+tanP/qp+tanP*tanP;
			cutL=cutR=new Filter{B0=1,B1=-2,B2=1,A1=2*(tanP*tanP-1)/np,A2=(1-tanP/qp+tanP*tanP)/np};}

		internal void Reset(){Array.Clear(powers,0,powers.Length);Array.Clear(sums,0,sums.Length);Array.Clear(blocks,0,blocks.Length);samples=position=filled=hops=0;detector.Reset();shelfL.Reset();shelfR.Reset();cutL.Reset();cutR.Reset();energy=stereoL=stereoR=cross=totalEnergy=0;peak=0;totalBlocks=0;Momentary=ShortTerm=Integrated=TruePeak=float.NegativeInfinity;Correlation=0;}
		/// <summary>
		/// Zero power gives negative infinity rather than a log error.
		/// </summary>
		private static double Loudness(double power){return power>0?-.691+10*Math.Log10(power):double.NegativeInfinity;}

		internal void FlushTruePeak(){
			// Feeds one zero frame per tap, so the interpolated peaks around the last real samples
			// are counted; loudness is untouched.
			for(int i=0;i<12;i++){detector.Store(0,0);peak=Math.Max(peak,detector.Reconstruct());}
			TruePeak=CurrentPeak;
		}

		internal void Push(float left,float right){
			detector.Store(left,right);peak=Math.Max(peak,detector.Reconstruct());
			var weightedL=cutL.Process(shelfL.Process(left));var weightedR=cutR.Process(shelfR.Process(right));
			// Energy sums both weighted channels, so a block's power is the sum of the two channel
			// mean squares.
			energy+=weightedL*weightedL+weightedR*weightedR;stereoL+=(double)left*left;stereoR+=(double)right*right;cross+=(double)left*right;
			if(++samples<hop)return;TruePeak=Math.Max(TruePeak,MasterEngine.Db(peak));peak=0;
			Correlation=(stereoL>0&&stereoR>0)?(float)(cross/Math.Sqrt(stereoL*stereoR)):0;
			powers[position]=energy/hop;position=(position+1)%powers.Length;filled=Math.Min(powers.Length,filled+1);
			samples=0;energy=stereoL=stereoR=cross=0;
			if(filled<4)return;
			// Momentary averages the last four blocks (400 ms); short-term waits until all 30
			// blocks (3 s) are filled.
			double momentaryPower=0;for(int i=1;i<=4;i++)momentaryPower+=powers[(position+powers.Length-i)%powers.Length];momentaryPower*=.25;
			var momentary=Loudness(momentaryPower);Momentary=(float)momentary;
			if(filled==powers.Length){double sum=0;foreach(var block in powers)sum+=block;ShortTerm=(float)Loudness(sum/powers.Length);}
			// Blocks below -70 are not stored. A momentary of -23.04 lands in bin floor(46.96*10)
			// = 469.
			if(momentary>=-70){int bin=Math.Min(sums.Length-1,(int)Math.Floor((momentary+70)*10));sums[bin]+=momentaryPower;blocks[bin]++;totalEnergy+=momentaryPower;totalBlocks++;}
			// Runs every integratedInterval stored blocks; because of the short-circuit, hops only
			// advances once a block exists.
			if(totalBlocks==0||hops++%integratedInterval!=0)return;
			// Adding 60 instead of 70 puts the gate 10 LU below the ungated mean. A mean of -20
			// gives bin ceil(40*10) = 400, which is -30.
			int threshold=Math.Max(0,Math.Min(sums.Length-1,(int)Math.Ceiling((Loudness(totalEnergy/totalBlocks)+60)*10)));
			double pass=0;long count=0;for(int i=threshold;i<sums.Length;i++){pass+=sums[i];count+=blocks[i];}
			Integrated=count>0?(float)Loudness(pass/count):float.NegativeInfinity;
		}
	}

	// True-peak detection uses a short 4x polyphase FIR with no additional delay.
	internal sealed class TruePeakDetector {
		private const int Taps=12;
		/// <summary>
		/// At 96 kHz and above, only two of the four phases are computed.
		/// </summary>
		private readonly bool halfRate;
		private int position;
		/// <summary>
		/// Each history is stored twice, so the Taps newest samples are always contiguous from
		/// position and need no wrap.
		/// </summary>
		private readonly float[]left=new float[Taps*2],right=new float[Taps*2];
		private static readonly float[]Phase0={0.0017089844f,0.010986328f,-0.019653320f,0.033203125f,-0.059448242f,0.137329100f,0.972167970f,-0.102294920f,0.047607422f,-0.026611328f,0.014892578f,-0.008300781f};
		private static readonly float[]Phase1={-0.029174805f,0.029296875f,-0.051757812f,0.089111330f,-0.166503900f,0.465087900f,0.779785160f,-0.200317380f,0.101562500f,-0.058227540f,0.033081055f,-0.018920898f};
		internal TruePeakDetector(double rate){halfRate=rate>=96000;}
		internal void Reset(){Array.Clear(left,0,left.Length);Array.Clear(right,0,right.Length);position=0;}

		internal void Store(float l,float r){
			// position moves backward, so index position is the newest sample and position+i is i
			// frames older.
			if(--position<0)position=Taps-1;
			left[position]=left[position+Taps]=l;right[position]=right[position+Taps]=r;
		}

		internal float Reconstruct(){
			float aL=0,aR=0,bL=0,bR=0,cL=0,cR=0,dL=0,dR=0;
			// Each phase is a dot product of the history with a coefficient row; reversed rows
			// give the mirrored phases, and Link joins the two channels.
			for(int i=0;i<Taps;i++){float l=left[position+i],r=right[position+i],c0=Phase0[i],c1=Phase1[Taps-1-i];aL+=l*c0;aR+=r*c0;cL+=l*c1;cR+=r*c1;if(!halfRate){float c1b=Phase1[i],c0b=Phase0[Taps-1-i];bL+=l*c1b;bR+=r*c1b;dL+=l*c0b;dR+=r*c0b;}}
			return Math.Max(Math.Max(Link(aL,aR),Link(cL,cR)),Math.Max(Link(bL,bR),Link(dL,dR)));
		}
		private static float Link(float a,float b){return Math.Max(Math.Abs(a),Math.Abs(b));}
	}

	/// <summary>
	/// Stereo-linked dynamic cut: one mix value scales a band signal that is subtracted from both
	/// channels.
	/// </summary>
	internal sealed class DeEsser {
		private const double Damping=1.25;
		private readonly double rate,attack,release;
		private double frequency,g,denominator,mix,target;
		private double bandEnvelope,broadband,l1,l2,r1,r2;
		/// <summary>
		/// Level drop at the center frequency in dB, derived from the current mix; it is 0 when mix
		/// is 0.
		/// </summary>
		internal float Reduction{get{return-MasterEngine.Db(1-mix*.4988128);}}
		internal DeEsser(double rate){this.rate=rate;attack=1-Math.Exp(-1/(.002*rate));release=1-Math.Exp(-1/(.070*rate));}

		internal void Configure(float amount,float center){
			target=amount;if(center==frequency)return;
			// Clamping to 0.44 of the rate keeps the tan argument below pi/2.
			frequency=center;g=Math.Tan(Math.PI*Math.Min(center,rate*.44)/rate);denominator=1/(1+g*(g+Damping));
		}

		/// <summary>
		/// Trapezoidal state-variable step that returns the band-pass output; the band-pass times
		/// Damping has unity gain at the center.
		/// </summary>
		private double Band(double input,ref double memory1,ref double memory2){
			var bandPass=(memory1+g*(input-memory2))*denominator;var lowPass=memory2+g*bandPass;
			memory1=2*bandPass-memory1;memory2=2*lowPass-memory2;return bandPass*Damping;
		}

		internal void Process(ref float left,ref float right){
			// Returns early only after the amount is zero and mix has decayed, so switching off
			// fades instead of stepping.
			if(target==0&&mix==0)return;
			var bandL=Band(left,ref l1,ref l2);var bandR=Band(right,ref r1,ref r2);
			var isolated=Math.Max(Math.Abs(bandL),Math.Abs(bandR));var full=Math.Max(Math.Abs(left),Math.Abs(right));
			bandEnvelope+=(isolated-bandEnvelope)*(isolated>bandEnvelope?attack:release);
			broadband+=(full-broadband)*(full>broadband?attack:release);
			// Sibilance must stand out in both absolute level and relative
			// strength before any reduction is applied.
			var relative=(bandEnvelope-.4*broadband)/Math.Max(.015,.38*broadband);
			// Example: broadband 0.2 and band 0.12 give relative (0.12-0.08)/0.076 ≈ 0.53 and
			// isolation 1, so requested is 0.53 of the amount. Band levels under 0.035 scale it
			// down further.
			var isolation=Math.Min(1,bandEnvelope/.035);var requested=target*isolation*Math.Max(0,Math.Min(1,relative));
			// Snaps mix to zero once the amount is off and mix is tiny, so the early return can
			// take over.
			mix+=(requested-mix)*(requested>mix?attack:release);if(target==0&&mix<1e-6)mix=0;
			left-=(float)(bandL*mix*.4988128);right-=(float)(bandR*mix*.4988128);
		}
	}
}
