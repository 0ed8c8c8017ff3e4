/*
 * Wraps another IPlatform and passes every member straight through except GetSettings. GetSettings
 * sets DeviceLicense.NacinUredjaja on each read and, in device mode, puts in the number the device
 * received from the server.
 */
using System;
using Alarms;
using Aria.Player;

namespace App.Licensing.Forwarding;

/// <summary>
/// Obavija postavke: uključuje način uređaja kada postavke nemaju PlayerId, a imaju servere,
/// i tada vraća PlayerId koji je uređaj dobio sa TCP servera.
/// </summary>
internal sealed class WrappedSettings : IPlatform
{
    private readonly IPlatform _o;
    public WrappedSettings(IPlatform paterica) => _o = paterica;
    public string Folder => _o.Folder;
    public string DataFolder => _o.DataFolder;
    public string Naziv => _o.Naziv;
    public string SerijskiBroj => _o.SerijskiBroj;
    public string Verzija => _o.Verzija;
    public string NazivUredjaja => _o.NazivUredjaja;
    public DateTime PaljenjeUredjaja => _o.PaljenjeUredjaja;
    public bool TryValidate(out string r) => _o.TryValidate(out r);
    public IDisposable BeginSession() => _o.BeginSession();
    public (long, long) GetStorageUsage(string kljuc) => _o.GetStorageUsage(kljuc);
    public string GetSelectedCard() => _o.GetSelectedCard();
    public void Refresh() => _o.Refresh();

    public PlayerSettings GetSettings()
    {
        var l = _o.GetSettings();
        // Device mode means no local number and at least one server; it is recomputed on every
        // call, so adding a local number turns it off.
        var nacin = l.PlayerId <= 0 && l.Serveri.Count > 0;
        DeviceLicense.NacinUredjaja = nacin;
        var id = DeviceLicense.PlayerId;
        // A local number always wins, and with no issued number the original settings are
        // returned. For example, local 0, two servers and device number 17 give a new object with
        // PlayerId 17 and only the listed fields copied.
        if (l.PlayerId > 0 || id <= 0)
            return l;
        return new PlayerSettings
        {
            Serveri = l.Serveri, PlayerId = id,
            MaxDataGb = l.MaxDataGb, ZvucnaKartica = l.ZvucnaKartica, StreamHost = l.StreamHost
        };
    }
}
