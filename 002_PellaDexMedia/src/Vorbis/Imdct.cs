namespace PellaDex.Media.Vorbis;

// The inverse MDCT of one block size: n/2 coefficients to n samples,
// y[i] = sum over k of X[k] cos(2 pi / n (i + 1/2 + n/4)(k + 1/2)), computed as a DCT-IV through
// a complex FFT of n/4 points.
internal sealed class Imdct
{
	private readonly int _n;
	private readonly double[] _preCos;
	private readonly double[] _preSin;
	private readonly double[] _twiddleCos;
	private readonly double[] _twiddleSin;
	private readonly double[] _fftCos;
	private readonly double[] _fftSin;
	private readonly int[] _bitReverse;

	public Imdct(int n)
	{
		_n = n;
		int m = n / 2, q = n / 4;
		_preCos = new double[q];
		_preSin = new double[q];
		_twiddleCos = new double[q];
		_twiddleSin = new double[q];
		for (int j = 0; j < q; j++)
		{
			_preCos[j] = Math.Cos(Math.PI * j / m);
			_preSin[j] = Math.Sin(Math.PI * j / m);
			_twiddleCos[j] = Math.Cos(Math.PI * (j + 0.25) / m);
			_twiddleSin[j] = Math.Sin(Math.PI * (j + 0.25) / m);
		}
		_fftCos = new double[q / 2 + 1];
		_fftSin = new double[q / 2 + 1];
		for (int j = 0; j <= q / 2; j++)
		{
			_fftCos[j] = Math.Cos(2 * Math.PI * j / q);
			_fftSin[j] = Math.Sin(2 * Math.PI * j / q);
		}
		_bitReverse = new int[q];
		int bits = BitReader.ILog(q) - 1;
		for (int j = 0; j < q; j++)
		{
			int r = 0;
			for (int b = 0; b < bits; b++) r |= ((j >> b) & 1) << (bits - 1 - b);
			_bitReverse[j] = r;
		}
	}

	public float[] Inverse(float[] coefficients)
	{
		int m = _n / 2, q = _n / 4;
		double[] re = new double[q], im = new double[q];
		// Pairs the even coefficients with the odd ones from the far end, turned by j pi / m; the
		// FFT's outputs are then turned by (k + 1/4) pi / m.
		for (int j = 0; j < q; j++)
		{
			double a = coefficients[2 * j], b = coefficients[m - 1 - 2 * j];
			int t = _bitReverse[j];
			re[t] = a * _preCos[j] + b * _preSin[j];
			im[t] = b * _preCos[j] - a * _preSin[j];
		}

		Fft(re, im);

		// The DCT-IV u: even outputs from the real parts, odd ones from the end from the imaginary.
		double[] u = new double[m];
		for (int k = 0; k < q; k++)
		{
			double c = _twiddleCos[k], s = _twiddleSin[k];
			double yr = re[k] * c + im[k] * s;
			double yi = im[k] * c - re[k] * s;
			u[2 * k] = yr;
			u[m - 1 - 2 * k] = -yi;
		}

		// The n outputs are u read from m/2 on, with its odd symmetry past m and its sign flip past 2m.
		float[] y = new float[_n];
		for (int i = 0; i < _n; i++)
		{
			int at = i + m / 2;
			y[i] = (float)(at < m ? u[at] : at < 2 * m ? -u[2 * m - 1 - at] : -u[at - 2 * m]);
		}
		return y;
	}

	// In-place radix-2 FFT, forward (e^-i), over input already in bit-reversed order.
	private void Fft(double[] re, double[] im)
	{
		int q = re.Length;
		for (int size = 2; size <= q; size <<= 1)
		{
			int halfSize = size / 2, step = q / size;
			for (int start = 0; start < q; start += size)
			{
				for (int j = 0; j < halfSize; j++)
				{
					double c = _fftCos[j * step], s = -_fftSin[j * step];
					int a = start + j, b = a + halfSize;
					double tr = re[b] * c - im[b] * s;
					double ti = re[b] * s + im[b] * c;
					re[b] = re[a] - tr;
					im[b] = im[a] - ti;
					re[a] += tr;
					im[a] += ti;
				}
			}
		}
	}
}
