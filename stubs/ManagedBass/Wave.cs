/*
 * Stands in for BASS's built-in WAV decoder: it reads a RIFF/WAVE header (format and data chunks)
 * and describes the audio (sample rate, channels, number of sample frames). PCM and IEEE float,
 * also in the extensible format, are what it knows; other encodings fail with Errors.Codec and data
 * that is not RIFF/WAVE fails with Errors.FileFormat. The samples themselves are never read.
 */
using System.Buffers.Binary;
using System.Text;

namespace ManagedBass;

internal readonly record struct WaveFormat(int Frequency, int Channels, long Frames);

internal static class Wave
{
    private const int Pcm = 1, Float = 3, Prosireni = 0xFFFE;

    /// <summary>
    /// Reads the header through <paramref name="citaj"/> (offset, count → up to count bytes) from
    /// data <paramref name="ukupno"/> bytes long. The data length is the data chunk's, cut to what
    /// the data really holds.
    /// </summary>
    public static Errors Describe(Func<long, int, byte[]> citaj, long ukupno, out WaveFormat format)
    {
        format = default;
        byte[] zaglavlje = ukupno >= 12 ? citaj(0, 12) : [];
        if (zaglavlje.Length < 12 || Oznaka(zaglavlje, 0) != "RIFF" || Oznaka(zaglavlje, 8) != "WAVE")
            return Errors.FileFormat;

        int vrsta = 0, kanali = 0, frekvencija = 0, blok = 0, bita = 0;
        long pozicija = 12;
        while (pozicija + 8 <= ukupno)
        {
            byte[] dio = citaj(pozicija, 8);
            if (dio.Length < 8) break;
            long velicina = BinaryPrimitives.ReadUInt32LittleEndian(dio.AsSpan(4));
            pozicija += 8;

            if (Oznaka(dio, 0) == "fmt ")
            {
                byte[] fmt = citaj(pozicija, (int)Math.Min(velicina, 40));
                if (fmt.Length < 16) return Errors.FileFormat;
                vrsta = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                kanali = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(2));
                frekvencija = BinaryPrimitives.ReadInt32LittleEndian(fmt.AsSpan(4));
                blok = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(12));
                bita = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(14));
                // WAVE_FORMAT_EXTENSIBLE: the real format is the start of the sub-format GUID.
                if (vrsta == Prosireni && fmt.Length >= 26) vrsta = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(24));
            }
            else if (Oznaka(dio, 0) == "data")
            {
                if (kanali == 0) return Errors.FileFormat; // no format before the data
                if (vrsta != Pcm && vrsta != Float) return Errors.Codec;
                if (frekvencija <= 0 || bita == 0 || bita % 8 != 0 || blok != kanali * bita / 8) return Errors.FileFormat;

                long duzina = Math.Min(velicina, ukupno - pozicija);
                format = new WaveFormat(frekvencija, kanali, duzina / blok);
                return Errors.OK;
            }

            pozicija += velicina + (velicina & 1);
        }

        return Errors.FileFormat;
    }

    private static string Oznaka(byte[] bajtovi, int od) => Encoding.ASCII.GetString(bajtovi, od, 4);
}
