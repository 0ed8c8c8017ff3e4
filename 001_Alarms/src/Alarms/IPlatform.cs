/*
 * Defines what each device build must supply to the shared player: folders, identity, start time,
 * settings, validation, a session, storage figures and the chosen sound card. It also defines the
 * settings record that GetSettings returns. NazivUredjaja and Refresh have default bodies, so
 * implementations may omit them.
 */
using ha;

namespace Alarms
{
    public interface IPlatform
    {
        string Folder { get; }               // program/konfig folder
        string DataFolder { get; }           // baza/logovi/cache/update
        string Naziv { get; }
        string SerijskiBroj { get; }
        string Verzija { get; }
        string NazivUredjaja => Environment.MachineName;
        DateTime PaljenjeUredjaja { get; }
        PlayerSettings GetSettings();        // učitaj konfiguraciju
        bool TryValidate (out string ? razlog);
        IDisposable BeginSession ();
        (long Total, long Available) GetStorageUsage (string putanja);
        void Refresh () { }
        /// <summary>
        /// Application.Start hands this method itself to BassAudioPlayer, so the player can query
        /// the current card whenever it needs it.
        /// </summary>
        string GetSelectedCard ();
    }

    public sealed class PlayerSettings
    {
        public int PlayerId { get; set; }
        public int MaxDataGb { get; set; }
        public List < (string host, int port) > Serveri { get; set; } = new ();
        public string ZvucnaKartica { get; set; } = null !;
        public string StreamHost { get; set; } = null !;
        /// <summary>
        /// Joins every host and port pair into one string, with Messages.bq() between host and
        /// port.
        /// </summary>
        public string ServeriTekst => string.Join (Messages.bh(), Serveri.Select (s => $"{s.host}{Messages.bq()}{s.port}"));
    }
}
