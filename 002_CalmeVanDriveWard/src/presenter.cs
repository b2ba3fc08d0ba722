/*
 * Holds, as one HLSL source string, every shader the presenter compiles. These are a full-screen
 * triangle vertex shader, scaling and sharpening passes that turn a captured frame into the output
 * image, a stats overlay, and a motion-estimation and synthesis chain. That chain builds
 * in-between frames at source resolution, which then go through the same scaling as captured
 * frames. All passes share one constant buffer whose fields change meaning by pass; for example,
 * targetSize holds the motion grid size during synthesis and voting. The remaining members keep
 * native callback delegates reachable, hold the performance-counter frequency and import the DXGI
 * factory entry point.
 */
using System;
using System.Runtime.InteropServices;
namespace CalmeVan.DriveWard {
/// <summary>
/// DriveWard presenter: the HLSL for the scale, sharpen, overlay and frame-generation passes
/// (Catmull-Rom, EASU, sharp bilinear and linear scaling, RCAS sharpening, motion search and synthesis).
/// </summary>
internal static partial class Program {
  /// <summary>
  /// VSMain needs no vertex buffer: ids 0, 1 and 2 give uv (0,0), (2,0) and (0,2) and clip
  /// positions (-1,1), (3,1) and (-1,-3), so one triangle covers the screen and its visible part
  /// spans uv 0..1. PSScale picks its filter by mode: 5 is EASU, 6 is sharp bilinear, 1 and 2 are
  /// Catmull-Rom (2 adds a cross unsharp step), 3 and 4 are integer scale snapped to texel centres,
  /// and any other mode is linear. The motion passes chain through their textures: PSMotionFine
  /// reads the coarse field (t2), PSMotionAlt's answer (t4) and PSPrior's output (t5), and PSSynth
  /// reads the voted field plus PSStatic's flags (t3).
  /// </summary>
  const string Hlsl = @"
cbuffer P : register(b0) { float2 sourceSize; float2 targetSize; int mode; float sharpness; int sharpenMode; float maxValue; float phase; float blockPx; float2 coarseSize; float4 overlayRect; float highlight; float3 padH; };
Texture2D current : register(t0); SamplerState linearS : register(s0);
Texture2D oldFrame : register(t1); Texture2D motionTex : register(t2); Texture2D staticTex : register(t3);
Texture2D coarseAlt : register(t4); Texture2D priorField : register(t5);
struct VSOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
VSOut VSMain(uint id : SV_VertexID) { VSOut o; float2 uv = float2((id << 1) & 2, id & 2); o.pos = float4(uv * float2(2, -2) + float2(-1, 1), 0, 1); o.uv = uv; return o; }
// Stats overlay (Lossless Scaling draw-FPS class): a pre-rendered text bitmap composited top-left with alpha blending.
VSOut VSOverlay(uint id : SV_VertexID) { VSOut o; float2 c = float2((id == 1 || id == 4 || id == 5) ? 1. : 0., (id == 2 || id == 3 || id == 5) ? 1. : 0.);
float2 px = overlayRect.xy + c * overlayRect.zw; o.pos = float4(px / targetSize * float2(2., -2.) + float2(-1., 1.), 0., 1.); o.uv = c; return o; }
float4 PSOverlay(VSOut i) : SV_Target { float4 t = current.SampleLevel(linearS, i.uv, 0); float gain = maxValue > 1.5 ? 3. : 1.; return float4(t.rgb * gain, t.a); }
float4 PSOverlaySolid(VSOut i) : SV_Target { return float4(1., 0., 0., .8); }
// 017: p is normalised over the CONTENT (sourceSize = the window's content size); the texture can be larger (the capture
// pool keeps its size when the game's window shrinks, the content sits top-left and the rest holds stale pixels). Map to
// the texture and stay half a pixel inside the content. Before: the whole texture was stretched to the screen - stale
// streaks along the right and bottom edges and the game's bottom bar drawn twice (tester's RTX 5060 Ti, Borderlands 4
// switched to Windowed while the output ran, 2026-11-05).
float3 smp(float2 p) { uint tw, th; current.GetDimensions(tw, th); float2 q = clamp(p * sourceSize, .5, sourceSize - .5); return current.SampleLevel(linearS, q / float2(tw, th), 0).rgb; }
float3 cubic(float2 pt){float2 p=pt*sourceSize-.5;float2 i=floor(p),f=frac(p);float3 result=0;float total=0;
[unroll] for(int y=-1;y<=2;y++) [unroll] for(int x=-1;x<=2;x++){float2 d=float2(x,y)-f;float2 a=abs(d);
float wx=a.x<1.?1.-2.5*a.x*a.x+1.5*a.x*a.x*a.x:(a.x<2.?2.-4.*a.x+2.5*a.x*a.x-.5*a.x*a.x*a.x:0.);
float wy=a.y<1.?1.-2.5*a.y*a.y+1.5*a.y*a.y*a.y:(a.y<2.?2.-4.*a.y+2.5*a.y*a.y-.5*a.y*a.y*a.y:0.);
float k=wx*wy;result+=smp((i+float2(x,y)+.5)/sourceSize)*k;total+=k;}return result/max(.0001,total);}
float2 fitUV(float2 q){float s=min(targetSize.x/sourceSize.x,targetSize.y/sourceSize.y);
if(mode==3||mode==4){s=floor(s);if(s<1.)s=min(targetSize.x/sourceSize.x,targetSize.y/sourceSize.y);}
float2 region=sourceSize*s/targetSize;return (q-(1.-region)*.5)/region;}
float3 tap(float2 t){return smp((t+.5)/sourceSize);}
float lum(float3 c){return c.b*.5+(c.r*.5+c.g);}
void easuSet(inout float2 dir,inout float len,float2 pp,bool biS,bool biT,bool biU,bool biV,float lA,float lB,float lC,float lD,float lE){
float w=0.;if(biS)w=(1.-pp.x)*(1.-pp.y);if(biT)w=pp.x*(1.-pp.y);if(biU)w=(1.-pp.x)*pp.y;if(biV)w=pp.x*pp.y;
float dc=lD-lC,cb=lC-lB;float lenX=max(abs(dc),abs(cb));lenX=1./max(lenX,1e-5);float dirX=lD-lB;dir.x+=dirX*w;
lenX=clamp(abs(dirX)*lenX,0.,1.);lenX*=lenX;len+=lenX*w;
float ec=lE-lC,ca=lC-lA;float lenY=max(abs(ec),abs(ca));lenY=1./max(lenY,1e-5);float dirY=lE-lA;dir.y+=dirY*w;
lenY=clamp(abs(dirY)*lenY,0.,1.);lenY*=lenY;len+=lenY*w;}
void easuTap(inout float3 aC,inout float aW,float2 off,float2 dir,float2 len,float lob,float clp,float3 c){
float2 v=float2(off.x*dir.x+off.y*dir.y,off.x*(-dir.y)+off.y*dir.x);v*=len;float d2=min(v.x*v.x+v.y*v.y,clp);
float wB=.4*d2-1.;float wA=lob*d2-1.;wB*=wB;wA*=wA;wB=1.5625*wB-.5625;float w=wB*wA;aC+=c*w;aW+=w;}
float3 easu(float2 p){float2 pp=p*sourceSize-.5;float2 fp=floor(pp);pp-=fp;
float3 b=tap(fp+float2(0.,-1.)),c=tap(fp+float2(1.,-1.)),e=tap(fp+float2(-1.,0.)),f=tap(fp),g=tap(fp+float2(1.,0.)),h=tap(fp+float2(2.,0.)),
i=tap(fp+float2(-1.,1.)),j=tap(fp+float2(0.,1.)),k=tap(fp+float2(1.,1.)),l=tap(fp+float2(2.,1.)),n=tap(fp+float2(0.,2.)),o=tap(fp+float2(1.,2.));
float bL=lum(b),cL=lum(c),eL=lum(e),fL=lum(f),gL=lum(g),hL=lum(h),iL=lum(i),jL=lum(j),kL=lum(k),lL=lum(l),nL=lum(n),oL=lum(o);
float2 dir=0;float len=0.;
easuSet(dir,len,pp,true,false,false,false,bL,eL,fL,gL,jL);
easuSet(dir,len,pp,false,true,false,false,cL,fL,gL,hL,kL);
easuSet(dir,len,pp,false,false,true,false,fL,iL,jL,kL,nL);
easuSet(dir,len,pp,false,false,false,true,gL,jL,kL,lL,oL);
float2 dir2=dir*dir;float dirR=dir2.x+dir2.y;bool zro=dirR<(1./32768.);dirR=rsqrt(max(dirR,1e-12));dirR=zro?1.:dirR;dir.x=zro?1.:dir.x;dir*=dirR;
len=len*.5;len*=len;float stretch=(dir.x*dir.x+dir.y*dir.y)/max(abs(dir.x),abs(dir.y));
float2 len2=float2(1.+(stretch-1.)*len,1.-.5*len);float lob=.5+((1./4.-.04)-.5)*len;float clp=1./lob;
float3 min4=min(min(f,g),min(j,k)),max4=max(max(f,g),max(j,k));float3 aC=0;float aW=0.;
easuTap(aC,aW,float2(0.,-1.)-pp,dir,len2,lob,clp,b);easuTap(aC,aW,float2(1.,-1.)-pp,dir,len2,lob,clp,c);
easuTap(aC,aW,float2(-1.,1.)-pp,dir,len2,lob,clp,i);easuTap(aC,aW,float2(0.,1.)-pp,dir,len2,lob,clp,j);
easuTap(aC,aW,float2(0.,0.)-pp,dir,len2,lob,clp,f);easuTap(aC,aW,float2(-1.,0.)-pp,dir,len2,lob,clp,e);
easuTap(aC,aW,float2(1.,1.)-pp,dir,len2,lob,clp,k);easuTap(aC,aW,float2(2.,1.)-pp,dir,len2,lob,clp,l);
easuTap(aC,aW,float2(2.,0.)-pp,dir,len2,lob,clp,h);easuTap(aC,aW,float2(1.,0.)-pp,dir,len2,lob,clp,g);
easuTap(aC,aW,float2(1.,2.)-pp,dir,len2,lob,clp,o);easuTap(aC,aW,float2(0.,2.)-pp,dir,len2,lob,clp,n);
return min(max4,max(min4,aC/max(aW,1e-5)));}
float3 sharpBilinear(float2 p){float s=max(1.,floor(min(targetSize.x/sourceSize.x,targetSize.y/sourceSize.y)));float2 t=p*sourceSize;
float2 cell=floor(t);float2 fr=frac(t)-.5;float2 snapped=cell+.5+clamp(fr*s,-.5,.5);return smp(snapped/sourceSize);}
// 015: highlight roll-off (picture presets). Above 55 % of the output peak the luminance is compressed with a soft knee
// whose strength is `highlight` (0 = off, 1 = strongest: the peak lands at ~74 % of what it was). Colour ratios are kept.
float3 rolloff(float3 c){if(highlight<=0.)return c;float pk=max(maxValue,1e-4)*2.;float L=lum(c)/pk;float knee=.55;if(L<=knee)return c;
float over=L-knee;float Lc=knee+over/(1.+over*highlight*3.);return c*(Lc/max(L,1e-4));}
float4 PSScale(VSOut i) : SV_Target { float2 p=fitUV(i.uv);if(any(p<0.)||any(p>1.)) return float4(.014,.023,.038,1.);
if(mode==3||mode==4){p=(floor(p*sourceSize)+.5)/sourceSize;}
float3 c;
if(mode==5)c=easu(p);else if(mode==6)c=sharpBilinear(p);else if(mode==1||mode==2)c=cubic(p);else c=smp(p);
if(mode==2){float2 dx=float2(1./sourceSize.x,0.),dy=float2(0.,1./sourceSize.y);
float3 surround=(smp(p+dx)+smp(p-dx)+smp(p+dy)+smp(p-dy))*.25;c=clamp(c+(c-surround)*sharpness,0.,maxValue);}
if(sharpenMode==0)c=rolloff(c);
return float4(c,1.);}
float3 px(float2 uv,float2 o){return current.SampleLevel(linearS,uv+o/targetSize,0).rgb;}
// 015: RCAS runs on values normalised to the output peak. Its ringing limiter (peakC = 1, -4) is written for a 0..1 range;
// on the scRGB HDR path the samples go to maxValue (3+), the limiter no longer bounded the lobe and bright edges were
// pushed brighter than the source (Founder on Destiny 2: 'the highlights are still kindve boosted a tint bit too much').
float4 PSSharpen(VSOut i) : SV_Target { float2 uv=i.uv;float mv=max(maxValue,1e-4);float3 b=px(uv,float2(0.,-1.))/mv,d=px(uv,float2(-1.,0.))/mv,e=px(uv,float2(0.,0.))/mv,f=px(uv,float2(1.,0.))/mv,h=px(uv,float2(0.,1.))/mv;
if(sharpenMode==1){float bL=lum(b),dL=lum(d),eL=lum(e),fL=lum(f),hL=lum(h);
float nz=.25*bL+.25*dL+.25*fL+.25*hL-eL;float mxL=max(max(bL,dL),max(max(eL,fL),hL)),mnL=min(min(bL,dL),min(min(eL,fL),hL));
nz=clamp(abs(nz)/max(mxL-mnL,1e-4),0.,1.);nz=-.5*nz+1.;
float3 mn4=min(min(b,d),min(f,h)),mx4=max(max(b,d),max(f,h));float2 peakC=float2(1.,-4.);
float3 hitMin=mn4/(4.*mx4+1e-4);float3 hitMax=(peakC.x-mx4)/(4.*mn4+peakC.y);float3 lobeRGB=max(-hitMin,hitMax);
float lobe=max(-(.25-1./16.),min(max(lobeRGB.r,max(lobeRGB.g,lobeRGB.b)),0.))*exp2(-2.*(1.-sharpness));lobe*=nz;
float rcpL=1./(4.*lobe+1.);float3 s=clamp(((b+d+f+h)*lobe+e)*rcpL,0.,1.);
// never brighter or darker than the brightest / darkest of the five taps (no ringing past the source)
s=clamp(s,min(mn4,e),max(mx4,e));return float4(rolloff(s*mv),1.);}
if(sharpenMode==2){float3 a=px(uv,float2(-1.,-1.)),c=px(uv,float2(1.,-1.)),g=px(uv,float2(-1.,1.)),ii=px(uv,float2(1.,1.));
float3 mn=min(min(min(d,e),min(f,b)),h),mx=max(max(max(d,e),max(f,b)),h);
float3 mn2=min(min(a,c),min(g,ii)),mx2=max(max(a,c),max(g,ii));mn+=mn2;mx+=mx2;
float3 rcpM=1./max(mx,1e-4);float3 amp=clamp(min(mn,2.-mx)*rcpM,0.,1.);amp=sqrt(amp);
float peak=-1./lerp(8.,5.,sharpness);float3 w=amp*peak;float3 rcpW=1./(1.+4.*w);return float4(clamp(((b+d+f+h)*w+e)*rcpW,0.,maxValue),1.);}
return float4(e,1.);}
// Frame generation (port of frame_shaders.js motionFrag / synthFrag, 008b): one motion texel per block (8 px, or 16 px in
// performance mode), +/-4 px candidates in 2 px steps; xy = encoded vector, z = confidence (match quality x gain over
// zero flow), w = activity. Luma is normalised by maxValue so HDR scRGB and SDR behave alike.
// SDR: plain luma 0..1. HDR scRGB: tone-compress L/(1+L) so SDR-range content keeps the 0..1 contrast the thresholds were
// tuned for (dividing by the 125 peak collapsed every error term and the generator fell back to blends on HDR panels).
// The 0.45 factor brings scRGB SDR-white (about 2.5 after Windows' SDR brightness) to ~0.32, the same contrast range as
// gamma-encoded SDR luma, so the absolute error thresholds (.45 match, 2.0 mismatch) behave alike on both paths.
float lumaN(float3 c){float L=dot(c,float3(.299,.587,.114));return maxValue>1.5?.45*L/(1.+L):L;}
// 013: the motion passes read single-channel luma textures (PSLuma, R16_FLOAT, one per source frame) instead of
// converting RGB at every tap; the quarter-size reduction and both search levels take their input from these.
// 015: per-pixel persistence of 'unchanged': t0 = current luma, t1 = previous luma, t2 = the previous count (R8, count/15).
// A pixel that is the same in both frames of this pair adds one to its count (capped at 15); any change resets it.
// G = static-structure flag: the pixel is persistent (count >= 12 after this update, i.e. unchanged for 200 ms at 60 fps)
// and some neighbour in a 5x5 window was persistent before this pair (count >= 11) with luma contrast > .06 against it.
// Twelve, not five: a long horizontal stroke of scrolling text slides along itself and is unchanged for its length divided
// by the motion (up to ten captures at the slow pan), and at five the background beside such strokes was flagged and the
// next letter landing there was lost (4-20 % of the text) (the overlay's own edge, outline or
// shadow). Computed here once per pair so synthesis only has to look at a 3x3 of flags.
// 015 final form: the count is of consecutive pairs in which the pixel did NOT follow the motion of its block - the
// residual |cur(p) - old(p - v)| stays above .05. An overlay pixel (even an anti-aliased blend with the moving background
// behind it) never matches where the background says it came from; moving content and plain background always do; a
// horizontal stroke sliding along itself matches too. The flag (G) is set at four consecutive pairs. Value persistence
// ('unchanged pixel') was measured first and could not protect thin anti-aliased HUD text at all: nearly every pixel of
// it is a blend with the moving background and changes every frame (flag map, 2026-11-05 03:00).
// t0 = current luma, t1 = previous luma, t2 = previous count/flag, t3 = the regularised motion field (block vectors).
// The vector used is the LONGEST confident one among the pixel's block and its eight neighbours: the block that holds
// the overlay itself often matches best at zero (the overlay is static) and would report no residual, while the moving
// background around it is what the synthesis candidates bring in; plain background shows no residual against any vector.
// 017: R packs two counters: the residual count n (low 4 bits) and the 'identical' count c (high 4 bits).
float4 PSStatic(VSOut i) : SV_Target { int3 q=int3(int2(i.pos.xy),0);float a=current.Load(q).r;float raw=round(motionTex.Load(q).r*255.);float prev=fmod(raw,16.);float prevC=floor(raw/16.);
// 5x5 blocks (40 px): the confident blocks of a wide uniform background are its edge blocks, up to 40 px apart; when no
// confident block is in reach the longest vector of any confidence is used (an interior aperture vector still points
// with the background, and a wrong length only matters for a pixel the background's own edge is about to cross).
int2 bq=q.xy/int(blockPx);float2 v=0;float bestLen=-1.;float2 vAny=0;float anyLen=-1.;
[loop] for(int k=0;k<25;k++){int2 nb2=clamp(bq+int2(k%5-2,k/5-2),int2(0,0),int2(coarseSize)-1);float4 f=staticTex.Load(int3(nb2,0));float L=dot(f.xy,f.xy);
if(f.z>=.3){if(L>bestLen){bestLen=L;v=f.xy;}}else if(L>anyLen){anyLen=L;vAny=f.xy;}}
if(bestLen<0.)v=vAny;
int2 sq=clamp(q.xy-int2(round(v)),int2(0,0),int2(sourceSize)-1);float b=oldFrame.Load(int3(sq,0)).r;
// Leaky, not reset: an anti-aliased pixel whose blend happens to equal the background level that the motion brings under
// it for one pair must not lose its history (with a hard reset the glyphs never reached the flag threshold).
float n=(abs(a-b)>.04)?min(prev+1.,15.):max(prev-2.,0.);
// 017: c = consecutive pairs in which the pixel is the same in both real frames (hard reset). A pixel unchanged for five
// pairs in a row, this one included, is still, and its true in-between value is the value it has: moving content can
// equal itself at one place for a pair by coincidence, not five in a row. This catches what the residual test cannot:
// overlay pixels whose shifted position lands on a similar pixel - repeated strokes ('ll'), i-dots and ascenders over
// a bright background (Founder on Zavala's subtitle; 'will', 'old' and 'High' chipped on the zavala test scene).
// No structure gate here: every gated form measured (an unchanged contrasting neighbour in 3x3 or 5x5, contrast in the
// 5x5) took protection away from letters over moving clouds (zavala loop scene, 2x: letters 0.5-1 % off against 0.03 %
// ungated). The one failure of the plain count - a thin fast feature skipping a flat pixel between captures - is
// handled where the pixel is drawn (PSSynth: flat still pixels show a crossing feature).
// The pixel must also hold a STILL EDGE: some pixel of its 5x5 contrasts with it (> .25) in BOTH real frames and itself
// changed little (< .2: a letter's anti-aliased rim or soft shadow shifts a little as the background moves behind it).
// A letter's core next to its rim or shadow passes. A background pixel that a fast moving stroke skips does not: the
// stroke beside it now was elsewhere in the previous frame. Flat background (a cloud's interior) has no edge at all.
// Measured on the way: no test (letters 0.03 % off on the zavala loop, but scrolling text 27 % and stairs 10 % off);
// edges in the current frame only (moving text still 14-18 %); an unchanged contrasting neighbour (letters over
// clouds 0.5-1 %: their rim and shadow are never exactly unchanged).
float a0=oldFrame.Load(q).r;float se=0.;
[loop] for(int k4=0;k4<25;k4++){if(k4==12)continue;int3 qn=int3(clamp(q.xy+int2(k4%5-2,k4/5-2),int2(0,0),int2(sourceSize)-1),0);float cn=current.Load(qn).r,on=oldFrame.Load(qn).r;
if(abs(cn-a)>.25&&abs(on-a0)>.25&&abs(cn-on)<.2)se=1.;}
// (Looser bounds - contrast .2, neighbour change .35 - let moving cloud edges pass as still: zavala loop letters 1.3 %
// off, background 0.6 %, up to 252 ghost pixels.)
float c=(abs(a-a0)<.02&&se>0.)?min(prevC+1.,15.):0.;
float flag=(n>=4.||c>=5.)?1.:0.;
// 016: B = the previous pair's flag dilated by one pixel (the overlay's anti-aliased rim, which never flags itself);
// the synthesis uses it to tell a candidate sample that lands on or beside the overlay. One pair old is fine: an
// overlay persists by definition.
// A flag counts here when its block's own vote vector is (near) zero, or when it is well established (count >= 10:
// flagged for many pairs in a row). A static background pixel next to a moving object flags for a few pairs only while
// the object passes; treating it as an overlay cut the object's trailing edge short (24 px fixture, one frame, L13 vs
// 25). A HUD over a fast pan sits in blocks that follow the background, so the zero-vector test alone dropped it
// (pan speed 3: HUD line 5-12 % changed instead of 2-6 %); its count is saturated, so the second test keeps it.
float dil=0.;[unroll] for(int k2=0;k2<9;k2++){int2 pd=clamp(q.xy+int2(k2%3-1,k2/3-1),int2(0,0),int2(sourceSize)-1);float4 vb=staticTex.Load(int3(clamp(pd/int(blockPx),int2(0,0),int2(coarseSize)-1),0));
float pcn=fmod(round(motionTex.Load(int3(pd,0)).r*255.),16.);float st=(dot(vb.xy,vb.xy)<2.25||pcn>=9.5)?1.:0.;dil=max(dil,((pcn>=4.)?1.:0.)*st);}
// (Unchanged-count pixels are kept out of B: the flat inside of a moving cloud is unchanged too, and blocking samples
// there broke the background behind the subtitle - zavala loop scene, background 0.6 % off instead of 0.003 %.)
// (B and the zone use the residual count only: the 'identical' flag marks every still pixel, and a still background
// pixel that a moving object is about to cover must stay sampleable.)
// 017: A = an overlay ZONE: within 3 px of a well-established flag (count >= 10). A tall stroke over a background moving
// along it (vertical motion under a subtitle) never flags itself; only the letter's ends and curves do. Synthesis keeps
// a pixel in this zone as it is when it is unchanged in both real frames, with its cross unchanged too.
float zone=0.;[loop] for(int k3=0;k3<49;k3++){int2 pz=clamp(q.xy+int2(k3%7-3,k3/7-3),int2(0,0),int2(sourceSize)-1);float pzn=fmod(round(motionTex.Load(int3(pz,0)).r*255.),16.);zone=max(zone,(pzn>=9.5)?1.:0.);}
return float4((n+16.*c)/255.,flag,dil,zone);}
float4 PSLuma(VSOut i) : SV_Target { return float4(lumaN(current.Load(int3(int2(i.pos.xy),0)).rgb),0.,0.,1.); }
// 16 samples spread over the whole block (the 008b engine sampled a 2x2 patch beside the block centre and missed edges
// that moved elsewhere in the block), 1 px candidate steps. Errors are scaled to the 4-sample sum the thresholds expect.
// 013: a sample that a candidate moves outside the frame is left out of the block error (the error is normalised by the
// samples that stayed inside) instead of reading the clamped edge column: at the window's left edge that clamped column
// made a periodic pattern (24 px fence) prefer a one-period alias and the first three bars of every intermediate frame
// drew 11 px from their place. Candidates that keep their samples inside tie, and ties go to the shortest vector.
float inside(float2 s){return (any(s<0.)||any(s>1.))?0.:1.;}
float outside(float2 s){return 1.-inside(s);}
float blockError(float2 uv,float2 d){float e=0,n=0;[unroll] for(int j=0;j<16;j++){float2 o=(float2(j%4,j/4)*2.-3.)*(blockPx/8.)/sourceSize;float ins=inside(uv+o+d);e+=abs(oldFrame.SampleLevel(linearS,uv+o,0).r-current.SampleLevel(linearS,uv+o+d,0).r)*ins;n+=ins;}return e*4./max(n,1.);}
// 013: dense block error for the full-resolution level: every pixel of the block (8x8 at 1 px, 16x16 at 2 px), same
// 4-sample scale. The 16 sparse samples (2 px apart) missed 2-4 px features: a 3 px ring outline and 4 px fence bars
// on the 2026-11-04 visual scene matched 2 px off in y / 1 px off in x and every intermediate frame drew them doubled.
// The block's 64 old-frame values are fetched once per block (oldL); each candidate then costs 64 current-frame taps.
#define OFF(q) ((float2((q)%8,(q)/8)-3.5)*(blockPx/8.)/sourceSize)
// ([loop], not [unroll]: eight unrolled 64-tap copies inside nested loops took the runtime shader compiler 17 s per
// start on this machine; the looped form compiles in about a second and the GPU cost is measured below.)
#define DENSE(d,e) {e=0;float n=0;[loop] for(int q=0;q<64;q++){float ins=inside(uv+OFF(q)+(d));e+=abs(oldL[q]-current.SampleLevel(linearS,uv+OFF(q)+(d),0).r)*ins;n+=ins;}e=e*4./max(n,1.);}
// Motion field texels hold the vector in the pass's own pixels (xy), confidence (z) and activity (w).
float4 PSMotion(VSOut i) : SV_Target { float2 uv=i.uv;float2 best=0;float zeroError=blockError(uv,0);
// Zero flow is the incumbent: a candidate must beat it clearly. (A plain minimum let flat blocks, where every
// candidate scores 0, win with the first candidate (-4,-4); their false vectors then broke neighbour cohesion
// for the genuinely moving edge blocks and every generated frame fell back to a static blend.)
float minError=zeroError;
// Ties go to the shortest vector (aperture problem: a block on a vertical edge matches every vertical shift inside the
// object equally; the first tie in search order was (x,-4) and dragged the whole edge column 16 px off).
// Coarse level only: +/-12 quarter-pixels = +/-48 full pixels per captured frame (the grid is tiny, so the 625 candidates are cheap).
[loop] for(int y=-12;y<=12;y++){ [loop] for(int x=-12;x<=12;x++){ if(x==0&&y==0) continue; float2 d=float2(x,y); float e=blockError(uv,d/sourceSize);
if(e<minError*.98-.002||(abs(e-minError)<=.002&&dot(d,d)<dot(best,best))){minError=min(minError,e);best=d;}}}
float gain=saturate((zeroError-minError)/max(.1,zeroError));
// Uniqueness along the chosen direction: a uniform block that an edge sweeps through matches every shift beyond the
// sweep equally and the shortest-vector rule then under-reads the motion (20 px for a 24 px step on the fixture). If a
// one-step-longer or shorter vector matches as well, the minimum is ambiguous and the block's confidence is halved so
// the fine level prefers a neighbour whose minimum was unique (the block that holds the edge in both frames).
float uniq=1.;if(any(best!=0)){float2 dir=normalize(best);if(blockError(uv,(best+dir)/sourceSize)<=minError*1.02+.002||blockError(uv,(best-dir)/sourceSize)<=minError*1.02+.002)uniq=.5;}
return float4(best,saturate((1.-minError*.45)*gain)*uniq,saturate(zeroError*2.));}
// 017: the coarse level's second answer. On a repeating pattern (stair edges, lines of subtitle text) the quarter-size
// search sees the true motion and the one-period alias as equally good, and its shortest-vector rule hands the fine level
// the alias whenever the motion is more than half a period: on the stairs scene a staircase with edges every 36 px moving
// 21 px down came out as 15-16 px UP in a third of the blocks, and the fine level, which only searches around the coarse
// answer and +/-11 px around zero, never tried 21 (Founder on Destiny 2, 2026-11-05: stair edges broken into blocks while
// walking; ghost letters half a line below a subtitle). This pass repeats the coarse search and keeps the best candidate
// at least 2 quarter-pixels (8 px) away from the coarse winner, when it is a real second minimum (error comparable with
// the winner's). The fine level then scores both on every pixel of the block, where texture tells them apart.
float4 PSMotionAlt(VSOut i) : SV_Target { float2 uv=i.uv;float2 b=motionTex.Load(int3(int2(i.pos.xy),0)).xy;
float zeroError=blockError(uv,0);float bestE=any(b!=0)?blockError(uv,b/sourceSize):zeroError;float altE=1e9;float2 alt=0;
[loop] for(int y=-12;y<=12;y++){ [loop] for(int x=-12;x<=12;x++){ float2 d=float2(x,y);float2 dd=abs(d-b);if(max(dd.x,dd.y)<2.||(x==0&&y==0)) continue;
float e=blockError(uv,d/sourceSize);if(e<altE*.98-.002||(abs(e-altE)<=.002&&dot(d,d)<dot(alt,alt))){altE=min(altE,e);alt=d;}}}
float ok=(altE<=bestE*1.5+.02&&altE<zeroError*.98-.002)?1.:0.;
return float4(alt*ok,ok,0.);}
// 017: the motion prior the fine level reads (t5): the regularised field of the last pair in which the block moved. A
// repeated or still capture (the game showed the same frame twice) yields an all-zero field, and reading the previous
// field directly made the next pair forget the motion and fall back to the one-period alias (stairs scene: two pairs
// back at 4 % / 19 % right after a duplicate frame). A block without confident motion keeps its old prior with its
// confidence decaying (x0.7 per pair: gone after three still pairs, so a camera that stops does not keep a stale prior).
// t0/t1 = this pair's luma (current / old), t2 = this pair's regularised field, t3 = the previous prior.
// Only a MEASURED vector is recorded: the block's content changed in this pair (activity w > .01; the fine level returns
// w = 0 for a block it did not search) and the vector is unique - one pixel longer or shorter along its own direction
// matches clearly worse. A flat block holds whatever vector the vote handed it from a neighbour, and a block that a moving
// edge is about to cover (or has just uncovered) matches every vector that lands on the flat colour beside the edge;
// recorded as motion, such a vector won the next pair's tie in the same kind of zone and was handed on again: a stale
// (32,0) / (0,-32) rode ahead of the box fixture's leading edge pair after pair and drew a 2-6 px sliver there in every
// 2x frame (box fixture, 2026-11-05: 22 of 22 frames off by 4 px; build 016 0 of 19). A real edge, a stair, a letter or
// cloud texture moving with v is unique along v.
float4 PSPrior(VSOut i) : SV_Target { int3 q=int3(int2(i.pos.xy),0);float4 v=motionTex.Load(q);float4 o=staticTex.Load(q);
if(v.z>=.3&&any(v.xy!=0)&&v.w>.01){float2 uv=i.uv;float oldL[64];[loop] for(int j=0;j<64;j++){oldL[j]=oldFrame.SampleLevel(linearS,uv+OFF(j),0).r;}
float2 dir=normalize(v.xy);float e0,e1,e2;DENSE(v.xy/sourceSize,e0);DENSE((v.xy+dir)/sourceSize,e1);DENSE((v.xy-dir)/sourceSize,e2);
if(min(e1,e2)>e0*1.25+.008)return float4(v.xy,v.z,0.);}
return float4(o.xy,o.z*.7,0.);}
// Second level: motionTex (t2) holds the quarter-resolution field (vectors in quarter pixels, i.e. +/-16 full pixels in
// 4 px steps). Each full-resolution block starts from its coarse vector x4 and refines +/-4 px in 1 px steps, with
// zero flow and the coarse vector both as incumbents. Covers fast pans that the single +/-4 px search blended.
float4 PSMotionFine(VSOut i) : SV_Target { float2 uv=i.uv;int2 csz=int2(coarseSize);int2 cc=clamp(int2(uv*csz),int2(0,0),csz-1);
float oldL[64];[loop] for(int j=0;j<64;j++){oldL[j]=oldFrame.SampleLevel(linearS,uv+OFF(j),0).r;}
float zeroError;DENSE(float2(0.,0.),zeroError);float minError=zeroError;float2 best=0;
// 014: a block whose content did not change is static: no search (saves the local window below on static scenes).
if(zeroError<.004)return float4(0.,0.,0.,0.);
// Candidate bases: this block's coarse vector and its four coarse neighbours (coarse blocks are sparse 16-sample
// matches over 32x32 px and can miss an edge that a neighbour saw); the best base then gets the +/-4 px refinement.
float2 base=0;float baseErr=zeroError;float baseAct=-1.;float baseConf=-1.;
[unroll] for(int n=0;n<5;n++){int2 nc=cc+int2(n==1?1:(n==2?-1:0),n==3?1:(n==4?-1:0));nc=clamp(nc,int2(0,0),csz-1);
float4 cv=motionTex.Load(int3(nc,0));float2 cand=cv.xy*4.;if(all(cand==0))continue;float ec;DENSE(cand/sourceSize,ec);
// ties between bases go to the coarse block with the higher confidence (a unique minimum: the block that holds the
// edge in both frames), then to the one that saw more change (activity): edge blocks outrank interior aperture ties
if(ec<baseErr*.98-.002||(abs(ec-baseErr)<=.002&&(cv.z>baseConf+.01||(abs(cv.z-baseConf)<=.01&&cv.w>baseAct)))){baseErr=min(baseErr,ec);base=cand;baseAct=cv.w;baseConf=cv.z;}}
// 017: two more bases, scored on every pixel of the block like the others: the coarse level's second answer for this
// block (PSMotionAlt, t4) and the motion this block had in the previous pair (the regularised field, t5). A step edge
// or a text line looks the same one period away, but speckle, dust and letter shapes do not: where the block has any
// texture the true vector scores clearly better and wins outright. Where it does not (a bare edge), the two tie, and a
// tie goes to the candidate nearest the previous pair's motion: camera motion is continuous, an alias is a whole
// period away from it. Without a previous field (the first pair) the 016 rules decide ties as before.
int2 fc=int2(i.pos.xy);float4 pr=priorField.Load(int3(fc,0));float hasPrior=(pr.z>=.3&&any(pr.xy!=0))?1.:0.;float2 prior=pr.xy;
{float4 av=coarseAlt.Load(int3(cc,0));
[unroll] for(int n6=0;n6<2;n6++){float2 cand=(n6==0)?av.xy*4.:prior;float use=(n6==0)?av.z:hasPrior;if(use<.5||all(cand==0))continue;
float ec;DENSE(cand/sourceSize,ec);
float nearer=(hasPrior>0.&&length(cand-prior)+1.<length(base-prior))?1.:0.;
if(ec<baseErr*.98-.002||(abs(ec-baseErr)<=.002&&nearer>0.)){baseErr=min(baseErr,ec);base=cand;}}}
if(any(base!=0)){minError=baseErr;best=base;}
// Refinement ties go to the candidate nearest the coarse base (the coarse level resolved the aperture with more context:
// a block inside a uniform object next to its moving edge matches every vector that lands it inside the object).
// 013: two steps, +/-4 px on a 2 px grid around the base, then +/-1 px around that winner (33 candidates instead of 81).
[loop] for(int y=-2;y<=2;y++){ [loop] for(int x=-2;x<=2;x++){ float2 d=base+float2(x,y)*2.; if(all(d==0)||(x==0&&y==0)) continue; float e;DENSE(d/sourceSize,e);
if(e<minError*.98-.002||(abs(e-minError)<=.002&&dot(d-base,d-base)<dot(best-base,best-base))){minError=min(minError,e);best=d;}}}
float2 mid=best;
[loop] for(int y2=-1;y2<=1;y2++){ [loop] for(int x2=-1;x2<=1;x2++){ float2 d=mid+float2(x2,y2); if(all(d==0)||(x2==0&&y2==0)) continue; float e;DENSE(d/sourceSize,e);
if(e<minError*.98-.002||(abs(e-minError)<=.002&&dot(d-base,d-base)<dot(best-base,best-base))){minError=min(minError,e);best=d;}}}
// 013: a second window around zero flow (same two steps, ties to the shortest vector), because the quarter-resolution
// level aliases on periodic content: a 4 px bar every 24 px moving 3 px matched one period off (+21 px) with full
// confidence and the fine level never looked near the true vector. The zero-window winner replaces the base-window
// winner when it is clearly better, or when the two tie AND the vectors one and two pixels beyond the short winner
// (towards the long one) do not match (two separate minima = a periodic alias, so the shorter one is the motion; the
// halfway vector was tried first and is itself an alias when the long winner is two periods off). A tie whose
// neighbours match is one contiguous aperture (uniform interior) and the coarse context keeps the decision.
// 014: three steps (+/-8 px on a 4 px grid, +/-2 px on a 2 px grid, +/-1 px) so the window reaches +/-11 px. The
// two-step window reached +/-5 px and missed the 6 px fence motion of the scene's fast pan (and of any skipped frame
// at the medium pan): the zero window then held -5 with a worse error, the one-period alias from the coarse base won
// outright and the top rows of every bar were drawn 12 px off (the ghost bar in the Founder's recording).
// 014 also runs this window when there is no coarse base at all: the coarse level's 16 sparse samples 8 px apart
// missed a stripe edge moving 6 px (zero error at the coarse level, so no base), the fine level then did nothing and
// the edge block reported no motion with no confidence; its pixels were drawn from a neighbour's over-read vector and
// the stripe edge stepped 0 / 4 / 0 / 2 px through the four slots instead of 1.5 each (the stripe bites at x4).
// Without a coarse base the first step is a 2 px grid over +/-8 px (81 candidates): on a 4 px grid a block whose only
// feature is 2 px wide (the last two dark columns of a stripe) scored every candidate exactly like zero when the true
// motion was 6 px, so the window never left zero and the block stayed unexplained (010R2 debug dump, 2026-11-04).
// The first step keeps its best candidate even when that candidate is worse than zero, and zero is compared only at the
// end: a block with little content (the top row of the fence bars) scored every coarse-grid candidate worse than zero
// while the exact match sat two pixels beyond the best of them, and the window never left zero (debug dump, pan speed 3).
{float2 bestZ=0;float minZ=1e9;float gz=any(base!=0)?4.:2.;int rz=any(base!=0)?2:4;
[loop] for(int y3=-rz;y3<=rz;y3++){ [loop] for(int x3=-rz;x3<=rz;x3++){ float2 d=float2(x3,y3)*gz; if(x3==0&&y3==0) continue; float e;DENSE(d/sourceSize,e);
if(e<minZ*.98-.002||(abs(e-minZ)<=.002&&dot(d,d)<dot(bestZ,bestZ))){minZ=min(minZ,e);bestZ=d;}}}
float2 midZ2=bestZ;
[loop] for(int y5=-1;y5<=1;y5++){ [loop] for(int x5=-1;x5<=1;x5++){ float2 d=midZ2+float2(x5,y5)*2.; if(all(d==0)||(x5==0&&y5==0)) continue; float e;DENSE(d/sourceSize,e);
if(e<minZ*.98-.002||(abs(e-minZ)<=.002&&dot(d,d)<dot(bestZ,bestZ))){minZ=min(minZ,e);bestZ=d;}}}
float2 midZ=bestZ;
[loop] for(int y4=-1;y4<=1;y4++){ [loop] for(int x4=-1;x4<=1;x4++){ float2 d=midZ+float2(x4,y4); if(all(d==0)||(x4==0&&y4==0)) continue; float e;DENSE(d/sourceSize,e);
if(e<minZ*.98-.002||(abs(e-minZ)<=.002&&dot(d,d)<dot(bestZ,bestZ))){minZ=min(minZ,e);bestZ=d;}}}
if(!(minZ<zeroError*.98-.002)){bestZ=0;minZ=zeroError;}
if(minZ<minError*.98-.002){best=bestZ;minError=minZ;}
// 017: ... unless the previous pair's motion backs the long winner and not the short one (the long one is then the
// motion and the short one the alias: a pattern moving more than half its period).
else if(abs(minZ-minError)<=.002&&any(bestZ!=best)&&dot(bestZ,bestZ)<dot(best,best)&&!(hasPrior>0.&&length(best-prior)<=2.&&length(bestZ-prior)>2.)){float2 dir=normalize(best-bestZ);float2 m1=floor(bestZ+dir+.5),m2=floor(bestZ+dir*2.+.5);float e1,e2;DENSE(m1/sourceSize,e1);DENSE(m2/sourceSize,e2);if(max(e1,e2)>max(minZ,minError)+.01){best=bestZ;minError=minZ;}}}
float gain=saturate((zeroError-minError)/max(.1,zeroError));
return float4(best,saturate((1.-minError*.45)*gain),saturate(zeroError*2.));}
// 014: field regularisation by neighbourhood vote (motionTex = the fine field, output = the field synthesis reads).
// Why: on the 2026-11-04 visual scene the blocks holding the diagonal strokes of W, A, V in the scrolling text came
// out of the fine search as (+5,0), (-8,+4), (-10,-4) with confidence 0.9 while the rest of the line was (-9,0) at 1.0:
// a thin steep stroke matches every small shift along itself nearly equally (aperture), the uniqueness test only
// looks along the chosen direction, and synthesis then trusted those vectors and drew the letters torn (Founder: 'slight
// artifacts on the text'). Here each block re-measures its own dense error and the errors of its eight neighbours'
// vectors (confidence >= .3 only); a neighbour's vector replaces the block's own when it is clearly better, or when
// the two tie (within 10 %) and the neighbour's vector has more confidence-weighted support in the 3x3 (the line of
// letters with unambiguous verticals outvotes the one ambiguous block). A block kept on a tie is marked less confident.
float4 PSMotionVote(VSOut i) : SV_Target { float2 uv=i.uv;int2 msz=int2(targetSize);int2 mc=clamp(int2(uv*msz),int2(0,0),msz-1);
float oldL[64];[loop] for(int j=0;j<64;j++){oldL[j]=oldFrame.SampleLevel(linearS,uv+OFF(j),0).r;}
// The neighbourhood is 5 blocks wide and 3 high (40 x 24 px): a letter's stem column is separated from the next letter
// by a background gap of one or two blocks, and the alias of a stem (the next letter's stem, 22 px away) was supported
// by the stems above and below it while nothing in a 3x3 could outvote it; two blocks further the next letter's
// diagonals and curves hold the true vector.
float4 nb[15];[unroll] for(int n=0;n<15;n++){int2 nc=clamp(mc+int2(n%5-2,n/5-1),int2(0,0),msz-1);nb[n]=motionTex.Load(int3(nc,0));}
float4 own=nb[7];float eOwn;DENSE(own.xy/sourceSize,eOwn);
float supOwn=0;[unroll] for(int s=0;s<15;s++){float2 dd=abs(nb[s].xy-own.xy);supOwn+=(max(dd.x,dd.y)<=1.)?nb[s].z:0.;}
float2 best=own.xy;float minE=eOwn;float bestSup=supOwn;float bestConf=own.z;float ambiguous=0.;
[loop] for(int n2=0;n2<15;n2++){if(n2==7)continue;float4 c=nb[n2];if(c.z<.3)continue;float2 dd0=abs(c.xy-own.xy);if(max(dd0.x,dd0.y)<.5)continue;
float e;DENSE(c.xy/sourceSize,e);float sup=0;[unroll] for(int s2=0;s2<15;s2++){float2 dd=abs(nb[s2].xy-c.xy);sup+=(max(dd.x,dd.y)<=1.)?nb[s2].z:0.;}
float tol=max(.008,minE*.15);float tie=(abs(e-minE)<=tol)?1.:0.;ambiguous=max(ambiguous,tie);
if(e<minE-tol||(tie>0.&&sup>bestSup+.25)){minE=min(minE,e);best=c.xy;bestSup=sup;bestConf=c.z;}}
float conf=own.z;if(any(best!=own.xy))conf=min(own.z>0.?own.z:bestConf,bestConf);else if(ambiguous>0.)conf=own.z*.6;
// An explained block (some candidate matches it almost exactly) keeps at least .35: the reductions above are about
// which vector, not whether the block moved; only an unexplained block (a changed digit) may fall below the
// synthesis rule that shows the nearer real frame.
if(minE<.02&&conf<.35)conf=.35;
return float4(best,conf,own.w);}
// Intermediate frame at time phase in (0,1) at SOURCE resolution: warp old forward by phase and new backward by 1-phase,
// blend by confidence; incoherent or mismatching flow falls back to a static blend. The result then goes through the
// same scaler and sharpener as a captured frame.
// targetSize carries the motion grid size here. The motion field is read per block (point), not bilinearly: interpolated
// half-vectors between a moving block and its static neighbour mis-register crisp edges exactly at phase 0.5 and the
// mismatch test then rejected every x2 frame (measured on the 4 px moving-box fixture, 2026-11-04).
// 013 synthesis: per pixel, not per block. The candidates are this block's vector, its eight neighbours' and zero flow.
// Each candidate is split into whole-pixel shifts sa (old forward) + sb (new backward) = v, so a correct candidate lands
// both source frames on the same pixel grid: thin strokes stay crisp (a half-pixel bilinear split blurred 2-3 px text).
// The candidate whose two samples agree best over a 5-tap cross wins; that agreement is the trust. Trusted pixels are the
// phase blend of the two aligned samples; a pixel nothing explains (a changed digit, uncovered background) shows the
// nearer real frame instead of a crossfade. Why: a block whose own samples saw no change fell back to a 50/50 blend,
// which painted a half-bright sliver wherever a moving edge crossed into it (every fence bar and stripe edge on the
// 2026-11-04 visual scene looked doubled, Founder verdict FAIL); the neighbour's vector explains those pixels exactly.
// 014: (a) the nine block vectors are loaded first and each candidate's support (confidence-weighted count of the nine
// within 1 px of it) decides equal agreement before confidence does: on periodic content a neighbour's one-period alias
// (+21 for a 4 px bar every 24 px moving -3) agrees perfectly on the pixels between two bars and drew a ghost bar
// there (Founder recording, 2026-11-04 22:10); the alias is one block against eight. (b) A block whose content changed
// without a trustworthy motion (confidence < .3, activity > .15: a counter digit that changed) shows the nearer real
// frame as a whole instead of a per-pixel choice, which had assembled a hybrid of the old and the new digit for one
// frame (Founder: 'frame numbers are probably the worst part').
float4 PSSynth(VSOut i) : SV_Target { float2 p=i.uv;int2 msz=int2(targetSize);int2 mc=clamp(int2(p*sourceSize/blockPx),int2(0,0),msz-1);
float2 px=1./sourceSize;float3 nearer=phase<.5?oldFrame.SampleLevel(linearS,p,0).rgb:current.SampleLevel(linearS,p,0).rgb;
float4 nb[9];[unroll] for(int q=0;q<9;q++){int2 nc=clamp(mc+int2(q%3-1,q/3-1),int2(0,0),msz-1);nb[q]=motionTex.Load(int3(nc,0));}
float4 own=nb[4];if(own.z<.2&&own.w>.15)return float4(nearer,1.);
// 015: a pixel that is the same in both source frames (its 5-tap cross agrees at zero flow) stays as it is. A static
// overlay over a moving background — subtitles, HUD text, titles, a crosshair — sits in blocks whose vector follows the
// background; the zero-flow candidate carried no confidence and lost every tie, so the overlay was warped with the
// background and drawn twice (Destiny 2, Founder recordings 2026-11-05 00:19 and 00:28).
// The test is for a static STRUCTURE, not merely an unchanged pixel: the centre must be the same in both frames and some
// neighbour in the 5-tap cross must be the same in both frames too while contrasting with the centre (an edge that
// stays put). A background pixel that a moving letter passes through is unchanged as well, but its neighbourhood is flat
// in both frames; a slowly moving bar has its edge at a different tap in each frame. (The first form of this rule,
// 'unchanged pixel stays', erased 17-19 % of the moving text's strokes on the scene.)
// Persistence (staticTex, count of consecutive unchanged pairs) separates an overlay from a coincidence: the pixel must
// have been unchanged for the last six captures (a horizontal stroke sliding along itself looks unchanged for as many
// captures as its length divided by the motion - three for the scene text - and drew dots at stroke ends at three), and one of its eight neighbours must be a persistent pixel too
// with luma contrast against it (the overlay's own edge, outline or shadow). A moving letter that happens to land on
// another letter's stroke is unchanged for one pair only; flat background has no contrasting persistent neighbour.
// The evidence window is 5x5 (24 neighbours): a 2 px stroke's top-left pixel has its shadow two pixels away, and a 3x3
// window left those pixels unprotected whenever a background edge had just passed (2-11 % of the HUD line changed).
// The structure flag is computed once per pair in PSStatic (G channel) and dilated here by one pixel: the anti-aliased
// rim of a glyph blends with whatever moves behind it, so it is never 'unchanged' itself, yet it belongs to the overlay;
// left to the motion candidates it shimmered (Founder on the scene's HUD line, 02:15). The rim is drawn from the nearer
// real frame, one frame of background off at most.
// (A blanket one-pixel dilation was measured and rejected: a long horizontal stroke sliding along itself flags the
// background beside it, and the dilation then pulled the moving letters into the static rule - 5-36 % of the text.)
// So: a flagged pixel is static; a pixel NEXT to a flagged pixel is static only if it agrees with itself across the two
// frames within a loose tolerance (the rim's blend changes a little as the background moves; a moving stroke's end does not agree at all).
// A flagged pixel is static. A pixel next to a flagged one (3x3) is static too if it agrees with itself across the two
// frames within a loose tolerance: the parts of a glyph whose blend sits near a background level show little residual
// and were still eroded; a moving stroke's end does not agree with itself at all and is left to the candidates.
{int3 q0=int3(int2(p*sourceSize),0);float4 s0=staticTex.Load(q0);
// 017: G = the residual flag, or a STILL pixel on a STILL EDGE (PSStatic: unchanged for five pairs in a row, with a
// neighbour that contrasts with it in both real frames) - a subtitle letter over moving clouds, which the residual test
// alone missed (repeated strokes, i-dots, ascenders over bright cloud).
if(s0.g>.5)return float4(nearer,1.);
// The conditional rim surrounds every flag, still-edge pixels included: it is what keeps a subtitle letter's rim whole
// over moving clouds (zavala loop: letters 0.36 % off without it). With the still-edge test no flat background is
// flagged, so the ring no longer reaches moving letters next to plain background.
float sf=0.;[unroll] for(int k0=0;k0<9;k0++){if(k0==4)continue;int3 qt=int3(clamp(q0.xy+int2(k0%3-1,k0/3-1),int2(0,0),int2(sourceSize)-1),0);sf=max(sf,staticTex.Load(qt).g);}
if(sf>.5){float eZ=0.;[unroll] for(int k1=0;k1<5;k1++){float2 o=float2(k1==1?1.:(k1==2?-1.:0.),k1==3?1.:(k1==4?-1.:0.))*px;
eZ+=abs(lumaN(oldFrame.SampleLevel(linearS,clamp(p+o,0.,1.),0).rgb)-lumaN(current.SampleLevel(linearS,clamp(p+o,0.,1.),0).rgb));}
if(eZ<.15)return float4(nearer,1.);}
// 017: the overlay zone (PSStatic A: within 3 px of a well-established flag) with a strict test. On a background moving
// along the text's own strokes (vertical motion under a subtitle) a tall stroke shifted by the motion lands on itself,
// shows no residual and is never flagged; only the letter's ends and curves flag. A pixel in the zone that is unchanged
// in both frames, with its cross unchanged too, is the same overlay and stays. (A 5x5 ring around any flag, measured
// first, left the long strokes of 'll' and 'h' marked on the clouds scene.)
else{float sf2=staticTex.Load(q0).a;
if(sf2>.5){float c0=abs(lumaN(oldFrame.SampleLevel(linearS,p,0).rgb)-lumaN(current.SampleLevel(linearS,p,0).rgb));float eZ2=0.;[unroll] for(int k3=0;k3<5;k3++){float2 o3=float2(k3==1?1.:(k3==2?-1.:0.),k3==3?1.:(k3==4?-1.:0.))*px;
eZ2+=abs(lumaN(oldFrame.SampleLevel(linearS,clamp(p+o3,0.,1.),0).rgb)-lumaN(current.SampleLevel(linearS,clamp(p+o3,0.,1.),0).rgb));}
if(c0<.03&&eZ2<.08)return float4(nearer,1.);}}}
// (Two further forms were measured and rejected: giving zero flow the tie on persistent pixels erased 9-21 % of the
// scrolling text, and skipping moving candidates whose samples are persistent pixels produced 2-13 % ghost strokes.)
float bestErr=1e9;float bestConf=-1.;float bestSup=-1.;float3 bestA=0,bestB=0;
[unroll] for(int n=0;n<10;n++){float2 v=0;float vc=0.;float sup=0.;
if(n<9){int idx=(n==0)?4:(n==4?0:n);v=nb[idx].xy;vc=nb[idx].z;[unroll] for(int s=0;s<9;s++){float2 dd=abs(nb[s].xy-v);sup+=(max(dd.x,dd.y)<=1.)?nb[s].z:0.;}}
float2 sa=floor(v*phase+.5);float2 sb=v-sa;float2 ua=p-sa*px,ub=p+sb*px;
// 016: a candidate sample that lands on a static-overlay pixel (staticTex flag) is the overlay, not the background this
// pixel should show. The candidate is then fetched one-sided from the other real frame (the same content, one step on),
// error taps that land on the overlay in either frame are left out, and a candidate with both samples on the overlay
// is out. Before: a background pixel beside a HUD glyph took the glyph from six pixels away, through the overlay, and
// drew ghost fragments of the letters next to the HUD line (a doubled zero in '100'; Founder 02:55 'very faint').
// One-sided fetching changes nothing where the content really moves with v (both samples are the same there).
// The test uses the flag dilated by one pixel (staticTex.b): a sample on the overlay's anti-aliased rim is contaminated too.
float fa=staticTex.Load(int3(int2(ua*sourceSize),0)).b,fb=staticTex.Load(int3(int2(ub*sourceSize),0)).b;
float e=outside(ua)*2.+outside(ub)*2.+((fa>.5&&fb>.5)?4.:0.);float es=0.;float nv=0.;
[unroll] for(int k=0;k<5;k++){float2 o=float2(k==1?1.:(k==2?-1.:0.),k==3?1.:(k==4?-1.:0.))*px;float2 ta=clamp(ua+o,0.,1.),tb=clamp(ub+o,0.,1.);
if(staticTex.Load(int3(int2(ta*sourceSize),0)).b>.5||staticTex.Load(int3(int2(tb*sourceSize),0)).b>.5)continue;nv+=1.;
es+=abs(lumaN(oldFrame.SampleLevel(linearS,ta,0).rgb)-lumaN(current.SampleLevel(linearS,tb,0).rgb));}
e+=(nv>0.)?es*5./nv:4.;
// equal agreement goes to the candidate with more support in the 3x3, then to the block with the higher match
// confidence (013: inside a uniform area next to its moving edge every vector that stays inside agrees, and the
// interior block's own aperture vector drew one stray pixel per stripe edge; the edge block's vector was measured).
if(e<bestErr-.01||(abs(e-bestErr)<=.01&&(vc>bestConf+.1||(abs(vc-bestConf)<=.1&&sup>bestSup+.25)))){bestErr=e;bestConf=vc;bestSup=sup;float3 A=oldFrame.SampleLevel(linearS,ua,0).rgb,B=current.SampleLevel(linearS,ub,0).rgb;bestA=(fa>.5)?B:A;bestB=(fb>.5)?A:B;}}
float trust=saturate(1.-bestErr*.2*3.);
float3 warped=lerp(bestA,bestB,phase);
return float4(lerp(nearer,warped,trust),1.);}
// Exact 4x4 box reduction (edge-clamped) for the coarse motion level: a translation by 4k source pixels is then exactly k
// quarter pixels (a non-integer ratio produced 4/5-pixel boxes whose aliasing differed between the two frames).
float4 PSQuarter(VSOut i) : SV_Target { uint2 o=uint2(i.pos.xy);uint sw=(uint)sourceSize.x,sh=(uint)sourceSize.y;float3 acc=0;
[unroll] for(uint y=0;y<4;y++){ [unroll] for(uint x=0;x<4;x++){acc+=current.Load(int3(min(o.x*4+x,sw-1),min(o.y*4+y,sh-1),0)).rgb;}}
return float4(acc/16.,1.);}
// Unique-frame proof: exact box average of the whole source into a small grid (every source pixel contributes once).
float4 PSReduce(VSOut i) : SV_Target { uint2 o=uint2(i.pos.xy);uint sw=(uint)sourceSize.x,sh=(uint)sourceSize.y,tw=(uint)targetSize.x,th=(uint)targetSize.y;
uint x0=o.x*sw/tw,x1=(o.x+1)*sw/tw,y0=o.y*sh/th,y1=(o.y+1)*sh/th;float3 acc=0;
[loop] for(uint y=y0;y<y1;y++){ [loop] for(uint x=x0;x<x1;x++){acc+=current.Load(int3(x,y,0)).rgb;}}
return float4(acc/max(1.,(float)((x1-x0)*(y1-y0))),1.);}
";
  /// <summary>
  /// A delegate handed to native code as a function pointer is reached through a thunk that lives
  /// only as long as the delegate does. The native window keeps just the raw pointer, so once no
  /// managed reference remains the collector may free it, and the next message sent to that window
  /// would jump into freed memory.
  /// </summary>
  static Win.WndProc keepAliveProc; // the keep-alive window's proc delegate must stay rooted while the window exists
  /// <summary>
  /// A QueryPerformanceFrequency value is the counter's ticks per second, so a tick difference
  /// divided by it gives seconds. For example, at 10,000,000 ticks per second, a difference of
  /// 166,667 ticks is about 16.7 ms, one 60 Hz frame.
  /// </summary>
  static long qpf; // QueryPerformanceFrequency
  static Win.WndProc c; // 015: wndProc root (GC-collected delegate would crash under native re-entrancy)
  /// <summary>
  /// Creates a DXGI factory. riid names the factory interface wanted and is passed by reference
  /// because the native parameter is a pointer to the GUID. On success, factory receives a COM
  /// interface pointer carrying a reference that the caller owns and must release. The return value
  /// is an HRESULT, negative on failure, and factory is not to be used in that case.
  /// </summary>
  [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
  static extern int CreateDXGIFactory1(
    ref Guid riid,
    out IntPtr factory);
}
}
