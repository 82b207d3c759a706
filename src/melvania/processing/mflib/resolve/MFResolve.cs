/*
 * Turns each incoming line of multi-frequency phase points into a line of resolved points with
 * amplitude and distance, then hands that line to every registered MFProcessResolvedPoints in
 * order. For phase data, Process runs several steps in turn. It marks points whose amplitude ratio
 * falls outside the dominant histogram band as noise, and optionally median-smooths low-frequency
 * phases. FillTrace then estimates the synthetic phase per point and, unless the algorithm is
 * Standard, keeps up to MAXNWAYS candidate tracks whose best path ImproveLine writes back into
 * m_T0. The shared buffers m_phx, m_T0, m_W, m_TLine and m_prev carry this state between those
 * steps. Each distance is unwrapped around the central distance, noise-adjusted, reported to the
 * optional ITBProc and corrected through the main-frequency corrector.
 */
using System;
using norlania.lib.math;
using norlania.lib.system;
using norlania.lib.system.OldScan;
using melvania.lib.Gen;
using bs.CorrLib;
using melvania.processing.mflib.common;
using TRscan = BsStructScanApi;

namespace melvania.processing.mflib.resolve
{
    /// <summary>
    /// Класс обработки разделения трасс
    /// </summary>
    public class MFResolve : MFProcessCheckedPoint
    {
        /// <param name="_corr">Корректироватор данных</param>
        public MFResolve(RayInfoEx _corr)
        {
            m_corr = _corr;
            m_nf = _corr.NFreqs();
            m_mfr = _corr.GetResolver();
            // The resolver's minimum error replaces the 0.25 default and becomes the penalty for
            // starting a new track in FillTrace.
            m_CStep = m_mfr.GetMinErr();
            m_NPT = 0;
            m_wl = new int[m_nf];
            m_phx = new int[m_nf];
            m_dphx = new int[m_nf];
            m_acnt = new double[LACNT];
            m_W = new double[MAXNWAYS];
            // The main frequency is the one with the shortest wavelength; on ties the lowest index
            // wins because the comparison is strict.
            m_mainfr = 0;
            for (int i = 0; i < m_nf; i++)
            {
                m_wl[i] = m_corr.Corrector(i).WaveLength;
                if (m_wl[i] < m_wl[m_mainfr])
                    m_mainfr = i;
            }
            m_mcrMain = m_corr.Corrector(m_mainfr);
            m_cvdMain = new CorrectorVD(m_mcrMain);
            m_corr.GetNoiseCorrecction(ref m_MaxResolveDist, ref m_NoiseCorrection);
            // The table is cloned before entries 1 to 3 are squared, so the corrector's own array
            // is not altered; CorrectNoise relies on these squared values.
            if (m_NoiseCorrection != null)
            {
                m_NoiseCorrection = (double[])m_NoiseCorrection.Clone();
                for (int j = 1; j <= 3; j++)
                    m_NoiseCorrection[j] *= m_NoiseCorrection[j];
            }
            m_proc = new MFProcessResolvedPoints[0];
        }
        #region parameters
        private const int LACNT = 4097; //Линейное пространство в log - для проверки
        private const double SmoothFrLimit = 100; // Сглаживать только низкие частоты ниже .. 
        private double m_CStep = .25;
        private double m_CStepCF = 1.0;
        private const bool SaveHist = false;
        /// <summary>
        /// A width of 1 or less disables low-frequency smoothing; SetParam sets it.
        /// </summary>
        private int m_SmoothLF = 1;
        /// <summary>
        /// Capacity of the candidate-track tables in FillTrace, fixing the second dimension of
        /// m_prev and m_TLine and the length of m_W.
        /// </summary>
        private int MAXNWAYS = 4;
        private double m_MaxResolveDist = 2e9;
        /// <summary>
        /// State of the linear congruential generator in CorrectNoise, advanced on each noise draw,
        /// so results depend on call order.
        /// </summary>
        private int m_seed = 123456789;
        private TRscan.ResolveAlgorithm m_Algorithm = TRscan.ResolveAlgorithm.Chain;
        #endregion
        #region parameters
        int[] m_phx;
        int[] m_dphx;
        int[] m_wl;    // длины волн по lambda
        int m_nf, m_mainfr;   // количество фаз -- частот
        RayInfoEx m_corr;
        MFResolver m_mfr;
        double m_CentralDistance;
        double[] m_NoiseCorrection;
        private static int m_pline;
        /// <summary>
        /// Histogram of packed amplitude ratios; it is never cleared, so it accumulates over all
        /// lines processed.
        /// </summary>
        double[] m_acnt;
        int m_NPT;
        double[] m_W; //Новый массив оценок по фазам
        /// <summary>
        /// Back pointer for each point and track slot to the slot at the previous point, or -1
        /// where a track has no predecessor.
        /// </summary>
        int[,] m_prev;
        /// <summary>
        /// Track value (synthetic phase in turns) for each point and slot.
        /// </summary>
        double[,] m_TLine;
        /// <summary>
        /// Direct synthetic-phase estimate per point, overwritten by ImproveLine with the best
        /// track's value.
        /// </summary>
        double[] m_T0;
        ITBProc m_tbproc;
        MFProcessResolvedPoints[] m_proc;
        MFResolvedPtsLine m_line;
        IRayCorrData m_mcrMain;
        CorrectorVD m_cvdMain;
        #endregion

        /// <summary>
        /// Grows the array by one per call, so processors run in the order they were added and a
        /// duplicate runs twice.
        /// </summary>
        public void AddProcessor(MFProcessResolvedPoints _proc)
        {
            int cn = m_proc.Length;
            MFProcessResolvedPoints[] newp = new MFProcessResolvedPoints[cn + 1];
            for (int i = 0; i < cn; i++)
                newp[i] = m_proc[i];
            newp[cn] = _proc;
            m_proc = newp;
        }
        public void SetTBProc(ITBProc rsproc)
        {
            m_tbproc = rsproc;
        }
        /// <summary>
        /// Обработка разделения трасс
        /// </summary>
        /// <param name="pts">Массив точек для обработки</param>
        public override void Process(MFPtsLine pts)
        {
            if (IsComplete)
                return;
            m_pline--;
            int npts = pts.NPts;
            // Buffers grow only when a line has more points than any earlier line; shorter lines
            // reuse them through Realloc.
            if (m_line == null || npts > m_NPT)
            {
                m_line = new MFResolvedPtsLine(npts, pts.X0, pts.DX);
                m_NPT = npts;
                m_prev = new int[m_NPT, MAXNWAYS];
                m_TLine = new double[m_NPT, MAXNWAYS];
                m_T0 = new double[m_NPT];
            }
            else
                m_line.Realloc(npts, pts.X0, pts.DX);

            int[] pts_data = pts.Points;
            // Each point takes cmp ints: flags (bit 2 means usable), AX, AY, then an amplitude and
            // a 32-bit phase per frequency starting at offset 3.
            int cmp = pts.LPt;
            int lacnt = cmp - 2;

            if (pts.Type == MFPtsType.Phases)
            {
                // Histogram bins are the packed ratio minus the packed value of 0.25, so only
                // ratios that land in 0..LACNT-1 are counted.
                int scale_fix = MyMath.FPack15bitX(.25);
                if (m_nf > 1)
                {// Автоподбор изменений длин волн
                    for (int i = 0; i < npts; i++)
                    {
                        if ((pts_data[i * cmp] & 2) != 0)
                        {
                            double db = pts_data[i * cmp + lacnt];
                            double da = pts_data[i * cmp + lacnt - 2];
                            if (db != 0 && da != 0)
                            {
                                // The ratio of the amplitude words at offsets cmp-2 and cmp-4 is
                                // weighted by their sum; zero amplitudes are skipped to avoid
                                // division by zero.
                                int sac = MyMath.FPack15bitX(db / da) - scale_fix;
                                if (sac >= 0 && sac < LACNT)
                                    m_acnt[sac] += db + da;
                            }
                        }
                    }
                    double packm = 0;
                    int packmi = 0;
                    const int pwin = 400;
                    double packc = 0;
                    // packc changes by the bin entering at ii minus the bin at ii-pwin-1; packmi
                    // records where it peaks, and the accepted band is bins packmi-pwin through
                    // packmi.
                    for (int ii = pwin + 1; ii < LACNT; ii++)
                    {
                        packc += (m_acnt[ii] - m_acnt[ii - pwin - 1]);
                        if (packc > packm)
                        {
                            packmi = ii;
                            packm = packc;
                        }
                    }
                    if (packmi > 0)
                    {// Отсекаем амплитуды, не попадающие в большую группу
                        for (int ip = 0; ip < npts; ip++)
                        {
                            if ((pts_data[ip * cmp] & 2) != 0)
                            {
                                int r = 0;
                                int w = 0;
                                // The ratio is taken from the high 16 bits of the amplitudes
                                // summed over the point and up to two neighbours on each side,
                                // clipped at the line ends.
                                for (int i = ip - 2; i <= ip + 2; i++)
                                {
                                    if (i >= 0 && i < npts)
                                    {
                                        r += pts_data[i * cmp + lacnt] >> 16;
                                        w += pts_data[i * cmp + lacnt - 2] >> 16;
                                    }
                                }
                                // Every usable point is first marked as noise and cleared only
                                // when its ratio falls in the band, so zero sums stay marked.
                                pts_data[ip * cmp] |= (int)Flag.AS_NOISE;
                                if (r != 0 && w != 0)
                                {
                                    int jr = MyMath.FPack15bitX((double)r / w) - scale_fix;
                                    if (jr >= packmi - pwin && jr <= packmi)
                                        pts_data[ip * cmp] &= ~(int)Flag.AS_NOISE;
                                }
                            }
                        }
                    }
                }
                if (m_SmoothLF > 1)
                { //Сглаживание фаз на низкой частоте             
                    int wl = m_SmoothLF;
                    int[] Data = new int[npts];
                    double[] CC = new double[wl];
                    double[] SS = new double[wl];
                    for (int i = 0; i < m_nf; i++)
                    {
                        double fr = m_corr.Corrector(i).Freq;
                        if (fr < SmoothFrLimit)
                        {// Надо сглаживать
                            int j = 0;
                            while (j < npts)
                            {
                                // Only runs of consecutive usable points with nonzero phase at
                                // this frequency are smoothed; the run ends at imn.
                                if ((pts_data[j * cmp] & 2) == 0 || pts_data[j * cmp + 4 + 2 * i] == 0)
                                {
                                    j++;
                                    continue;
                                }
                                int imn;
                                for (imn = j; imn != npts && (pts_data[imn * cmp] & 2) != 0 && pts_data[imn * cmp + 4 + 2 * i] != 0; imn++) ;
                                if (imn - j > 1)
                                {
                                    for (int ii = j; ii < imn; ii++)
                                        Data[ii - j] = pts_data[ii * cmp + 4 + 2 * i];
                                    int mx = imn - j - 1;
                                    for (int ii = 0; ii <= mx; ii++)
                                    {
                                        // The half window shrinks near the run ends so it stays
                                        // symmetric and inside the run: with wl=3 and a run of 5
                                        // points, the half widths are 0,1,2,1,0.
                                        int pwin = Math.Min(wl - 1, Math.Min(ii, mx - ii));
                                        for (int ao = -pwin; ao <= pwin; ao++)
                                        {
                                            // Phases are 32-bit fractions of a turn, so the
                                            // integer difference wraps to the signed offset from
                                            // the centre phase.
                                            int dc = Data[ii + ao] - Data[ii];
                                            // Each term is weighted by the centre point's
                                            // amplitude at this frequency.
                                            int w = pts_data[(ii + j) * cmp + 3 + i * 2];
                                            // With k=-ao, offsets -pwin..0 fill a max-heap of
                                            // pwin+1 entries bottom-up, and offsets 1..pwin
                                            // replace its top only when smaller; the top then
                                            // holds the median of the 2*pwin+1 values.
                                            AddMed(MyMath.Cos32(dc) * w, CC, pwin + 1, -ao);
                                            AddMed(MyMath.Sin32(dc) * w, SS, pwin + 1, -ao);
                                        }
                                        // The median cosine and sine give an angle in turns,
                                        // scaled by 2^32 and added back to the centre phase.
                                        int nr = MyMath.IRound(MyMath.GetPhase(SS[0], CC[0]) * 4294967296.0);
                                        pts_data[(ii + j) * cmp + 4 + 2 * i] = nr + Data[ii];
                                    }
                                }
                                j = imn;
                            }
                        }
                    }
                }

                MFResolvedPoint[] mrpts = m_line.Points;
                int fdat = 3; // Offset for the first frequency
                // Points are cleared before FillTrace, because ImproveLine sets AS_CONTINUA on
                // them and later steps only OR flags in.
                for (int i = 0; i < npts; i++)
                    mrpts[i].Clear();
                bool bline = m_tbproc != null && m_tbproc.WantLine();
                FillTrace(pts_data, npts, cmp); //Оценка вариантов
                // m_T0 holds the synthetic phase in turns of LAmb; pp is the central distance in
                // LAmb units, clamped to at least 0.5. Below, the fractional track
                // value is shifted by the whole number of turns nearest pp: with pp=10.2 and
                // T0=0.3, Round(9.9)=10 and the distance is 10.3 * LAmb.
                double pp = Math.Max(0.5, m_CentralDistance / m_mfr.LAmb);
                for (int i = 0; i < npts; i++)
                {
                    if ((pts_data[i * cmp] & 2) != 0)
                    {
                        mrpts[i].Flag |= pts_data[i * cmp];
                        mrpts[i].AX = pts_data[i * cmp + 1];
                        mrpts[i].AY = pts_data[i * cmp + 2];
                        int indWave = m_mainfr;
                        // Amplitude of the main frequency, the one with the shortest wavelength.
                        mrpts[i].Amp = pts_data[i * cmp + fdat + 2 * indWave]; //Амплитуда по тем с которыми считались фазы
                        double DDpp = m_T0[i];
                        DDpp = (DDpp + Math.Round(pp - DDpp)) * m_mfr.LAmb;
                        DDpp = CorrectNoise(DDpp, mrpts[i].Amp);
                        // Zero comes back from CorrectNoise for distances past m_MaxResolveDist,
                        // so those points are dropped.
                        if (DDpp <= 0) //Ноль - не фиксируем - нет ответа
                            mrpts[i].Clear();
                        else
                        {
                            if (bline)
                            {
                                m_tbproc.SetPointInfo(i, mrpts[i].AX, mrpts[i].AY, MyMath.Round(DDpp), mrpts[i].Flag);
                                for (int ii = 0; ii < m_nf; ii++)
                                {
                                    int ff = pts_data[i * cmp + fdat + 2 * ii]; //Амплитуда по частоте
                                    int rp = pts_data[i * cmp + fdat + 2 * ii + 1];
                                    // m_phx is reused here for the synthetic-phase call; FillTrace
                                    // has already finished with it for this line.
                                    m_phx[ii] = rp;
                                    // Residual of the measured phase against the distance, in
                                    // wavelength units, wrapped into about half a wavelength
                                    // either side by the next line.
                                    double ph = rp / 4294967296.0 * m_wl[ii] - DDpp;
                                    ph -= Math.Round(ph / (m_wl[ii])) * m_wl[ii];
                                    m_tbproc.SetPoint(i, ii, ff, rp, (int)ph);
                                }
                                // Выводим полную фазу и ошибку биения
                                double ps = 0, ppa = 0;
                                m_mfr.GetSyntPhase(m_phx, ref ps, ref ppa);
                                m_tbproc.SetFErr(i, ps, ppa);
                            }
                            AmpDistPT adp = new AmpDistPT(mrpts[i].Amp, DDpp);
                            // The noise-adjusted distance and the main amplitude go through the
                            // main-frequency corrector before the distance is rounded.
                            adp = (AmpDistPT)m_cvdMain.CorrectAD(adp, CorrectionOperation.FullCorrection);
                            mrpts[i].Dist = MyMath.Round(adp.Dist);
                        }
                    }
                }
            }
            else
            {
                // Non-phase input already carries amplitude at offset 3 and distance at offset 4
                // and is copied without resolving.
                MFResolvedPoint[] mrpts = m_line.Points;
                for (int i = 0; i < npts; i++)
                {
                    mrpts[i].Clear();
                    if ((pts_data[i * cmp] & 2) != 0)
                    {
                        mrpts[i].Flag |= pts_data[i * cmp];
                        mrpts[i].AX = pts_data[i * cmp + 1];
                        mrpts[i].AY = pts_data[i * cmp + 2];
                        mrpts[i].Amp = pts_data[i * cmp + 3];
                        mrpts[i].Dist = pts_data[i * cmp + 4];
                    }
                }
            }

            bool bclose = false;
            // CloseLine is asked before the processors run; a true result keeps the resolver from
            // ending even if every processor is complete.
            if (m_tbproc != null)
                bclose = m_tbproc.CloseLine();
            foreach (MFProcessResolvedPoints mrp in m_proc)
                mrp.Process(m_line);
            if (IsArrayComplete(m_proc) && !bclose)
                EndProcess();
        }
        /// <summary>
        /// Returns 0 for distances beyond the resolve limit. Otherwise it adds pseudo-random noise
        /// whose variance grows as amplitude falls; it is skipped when there is no table, when the
        /// amplitude is zero, or when the distance is at or past m_NoiseCorrection[4].
        /// </summary>
        double CorrectNoise(double dist, int amp)
        {
            // Distance limit check comes first, so the noise table is never consulted for such
            // points.
            if (dist > m_MaxResolveDist)
                return 0;
            if (m_NoiseCorrection == null || amp == 0 || dist >= m_NoiseCorrection[4])
                return dist;
            // r grows as amplitude falls, e.g. amp=65536 gives r=1 and amp=16384 gives r=4.
            double r = 65536.0 / amp;
            // With entries 1 to 3 squared in the constructor, the variance is c1² + c2²·r +
            // c3²·r².
            double sig2 = m_NoiseCorrection[1] + (m_NoiseCorrection[2] + m_NoiseCorrection[3] * r) * r;
            // The factor falls to zero as the distance approaches entry 4.
            double fsig2 = MyMath.sqr(1 - dist / m_NoiseCorrection[4]) * m_NoiseCorrection[5];
            // Integer overflow wraps in unchecked arithmetic, giving a deterministic pseudo-random
            // sequence from the initial seed.
            m_seed = m_seed * 1234565 + 1;
            // The seed divided by -2^31 lies in (-1, 1]; its arcsine times 1.46 spans about ±2.29.
            double row = Math.Asin(m_seed / -2147483648.0) * 1.46;
            return dist + row * Math.Sqrt(sig2 * fsig2 * (2 + fsig2));
        }
        /// <summary>
        /// Integer form of the heap insertion below, with the same rules.
        /// </summary>
        void AddMed(int a, int[] A, int n, int k)
        {
            if (k < 0)
            {
                if (a < A[0])
                    k = 0;
                else
                    return;
            }
            for (; k < n / 2; )
            {
                int kk = 2 * k + 1;
                if (kk < n - 1 && A[kk + 1] > A[kk])
                    kk++;
                if (a < A[kk])
                    break;
                A[k] = A[kk];
                k = kk;
            }
            A[k] = a;
        }
        /// <summary>
        /// Sift-down insertion into a max-heap of n entries. For k ≥ 0, a is placed at slot k and
        /// moved down past larger children. For k &lt; 0, a replaces the top only if smaller than
        /// it, otherwise it is discarded.
        /// </summary>
        void AddMed(double a, double[] A, int n, int k)
        {
            if (k < 0)
            {
                if (a < A[0])
                    k = 0;
                else
                    return;
            }
            for (; k < n / 2; )
            {
                int kk = 2 * k + 1;
                if (kk < n - 1 && A[kk + 1] > A[kk])
                    kk++;
                if (a < A[kk])
                    break;
                A[k] = A[kk];
                k = kk;
            }
            A[k] = a;
        }
        /// <summary>
        /// Computes m_T0 for each usable point and, unless the algorithm is Standard, tracks
        /// candidate phase paths along each run of usable points, then resolves each run through
        /// ImproveLine.
        /// </summary>
        void FillTrace(int[] gpts, int npts, int lpt)
        {
            int ifr = 3;
            int nw = 0;
            for (int i = 0; i < npts; i++)
            {
                // An unusable point ends the current run, whose best path is resolved at the
                // previous point before the track count resets.
                if ((gpts[i * lpt] & 2) == 0)
                {
                    if (nw > 0)
                        ImproveLine(i - 1, nw);
                    nw = 0;
                    continue; //пропускаем те точки, которые не пригодны для обсчета
                }
                for (int j = 0; j < m_nf; j++)
                {
                    // m_dphx holds the 32-bit phase change from the previous point; it is read
                    // only while a run continues, so a stale m_phx at a run start is not used.
                    int nphx = gpts[i * lpt + ifr + 2 * j + 1];
                    m_dphx[j] = nphx - m_phx[j];
                    m_phx[j] = nphx;
                }
                int amp = gpts[i * lpt + ifr + 2 * m_mainfr] / 655360; //уровень шума 
                double phc = m_mfr.GetSyntPhase(m_phx, 0.5, amp);
                // Direct estimate from this point's phases alone, also kept as the candidate a new
                // track would start from.
                m_T0[i] = phc;

                if (m_Algorithm != TRscan.ResolveAlgorithm.Standard)
                {
                    bool bsolved = false;
                    double minc = double.MaxValue;
                    int mini = -1;
                    if (nw > 0)
                    {
                        double rdp = m_mfr.GetDPhase(m_dphx);
                        for (int j = 0; j < nw; j++)
                        {
                            // The minimum is taken before this point's error is added, so minc is
                            // the best cost up to the previous point.
                            if (m_W[j] < minc)
                            {
                                minc = m_W[j];
                                mini = j;
                            }
                            // A continuing track advances by the synthetic phase change and pays
                            // the phase residual against that prediction.
                            double newp = rdp + m_TLine[i - 1, j];
                            double ee = m_mfr.GetErr(m_phx, newp); //Невязка фаз синт. фаза
                            m_W[j] += ee;
                            m_prev[i, j] = j;
                            m_TLine[i, j] = newp;
                            // If any continued track matches the direct estimate to within 1e-6
                            // turn modulo whole turns, no new track is started.
                            if (TClose(newp, phc))
                                bsolved = true;
                        }
                    }
                    if (mini < 0)
                        minc = 0;
                    if (!bsolved)
                    {
                        // A new track costs the best previous total plus its own residual plus the
                        // jump penalty; with no tracks the base is 0 and its predecessor is -1.
                        minc += m_mfr.GetErr(m_phx, phc) + m_CStepCF * m_CStep;
                        // When all slots are full, the new track replaces the costliest one only
                        // if that one costs at least as much.
                        if (nw == MAXNWAYS)
                        {
                            int maxr = 0;
                            for (int j = 1; j < nw; j++)
                                if (m_W[j] > m_W[maxr])
                                    maxr = j;
                            if (m_W[maxr] >= minc)
                            {
                                m_W[maxr] = minc;
                                m_TLine[i, maxr] = phc;
                                m_prev[i, maxr] = mini;
                            }
                        }
                        else
                        {
                            m_W[nw] = minc;
                            m_TLine[i, nw] = phc;
                            m_prev[i, nw] = mini;
                            nw++;
                        }
                    }
                    // Despite its name, maxw starts as the lowest cost; tracks costing more than
                    // it plus one jump penalty are pruned.
                    double maxw = m_W[0];
                    for (int j = 1; j < nw; j++)
                        maxw = Math.Min(maxw, m_W[j]);
                    maxw += m_CStepCF * m_CStep;
                    // A pruned slot is refilled from the last slot and rechecked via j--; the
                    // lowest-cost track always survives.
                    for (int j = 0; j < nw; j++)
                    {
                        if (m_W[j] > maxw)
                        {
                            nw--;
                            m_W[j] = m_W[nw];
                            m_TLine[i, j] = m_TLine[i, nw];
                            m_prev[i, j] = m_prev[i, nw];
                            j--;
                        }
                    }
                }
            }
            if (nw > 0)
                ImproveLine(npts - 1, nw);
        }
        /// <summary>
        /// True when a and b differ by a whole number of turns to within 1e-6.
        /// </summary>
        private bool TClose(double a, double b)
        {
            return Math.Abs(a - b - Math.Round(a - b)) < .0001 * .01;
        }
        /// <summary>
        /// Walks back from point c along the lowest-cost track's back pointers until a slot with no
        /// predecessor, rewriting m_T0 with the track values. Points where the track departs from
        /// the direct estimate get AS_CONTINUA. In Standard mode m_T0 keeps the direct estimates.
        /// </summary>
        void ImproveLine(int c, int nw)
        {
            if (m_Algorithm == TRscan.ResolveAlgorithm.Standard)
                return;
            int mini = 0;
            for (int j = 1; j < nw; j++)
                if (m_W[j] < m_W[mini])
                    mini = j;
            while (mini >= 0)
            {
                double t = m_TLine[c, mini];
                if (!TClose(t, m_T0[c]))
                    m_line.Points[c].Flag |= (int)Flag.AS_CONTINUA;
                m_T0[c] = t;
                mini = m_prev[c, mini];
                c--;
            }
        }
        /// <summary>
        /// Ends each processor, closes the optional ITBProc with the main frequency index and logs
        /// the resolver's result.
        /// </summary>
        public override void DoClose()
        {
            foreach (MFProcessResolvedPoints mrp in m_proc)
                mrp.EndProcess();
            if (m_tbproc != null)
                m_tbproc.Close(m_mainfr);
            m_mfr.PrintResult(LogWin.Default.Log);
        }
        /// <summary>
        /// Sets the algorithm, the central distance used to choose whole turns (0 leads to a 0.5
        /// wavelength floor) and the smoothing width; it takes effect on the next Process call.
        /// </summary>
        public void SetParam(double _cdist, int _lfsmooth, TRscan.ResolveAlgorithm _alg)
        {
            m_Algorithm = _alg;
            m_CentralDistance = _cdist;
            m_SmoothLF = _lfsmooth;
        }
        /// <summary>
        /// Passes the abort on to every processor and the optional ITBProc, without running
        /// DoClose.
        /// </summary>
        public override void Abort()
        {
            if (m_proc != null)
                foreach (MFProcessResolvedPoints mrp in m_proc)
                    mrp.Abort();
            if (m_tbproc != null)
                m_tbproc.Abort(m_mainfr);
        }
    }
}
