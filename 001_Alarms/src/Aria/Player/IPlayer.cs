/*
 * Defines the session-based, duplex WCF contract a player uses to talk to its central server. A
 * player first opens a session with one of the four initiating operations: the license request or
 * one of the device calls. It then uses the non-initiating operations for time, keep-alive,
 * playlist and file sync, chunked downloads, statistics, commands, server info, channel data and
 * settings. Most operations return a bool and pass their data back through out parameters. The
 * server can push strings back to the player through the IPlayerCallback channel tied to the same
 * session.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Aria.Player
{
    /// <summary>
    /// SessionMode.Required makes the binding carry a session for every channel. The callback
    /// contract needs a duplex binding, and the server reaches the connected player's Result method
    /// through it.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IPlayerCallback))]
    public interface IPlayer
    {
        /// <summary>
        /// Only GetLicense, DeviceRegistruj, DeviceRegistrujZa and DeviceGetKanali have
        /// IsInitiating set to true, so only they may be the first call on a new session.
        /// </summary>
        [OperationContract(IsInitiating = true)]
        LicenseDC GetLicense(Int32 playerId, String? version);

        [OperationContract(IsInitiating = true)]
        bool DeviceRegistruj(String deviceKey, String token, String? platforma, String? verzija, out DeviceDC? odgovor);

        [OperationContract(IsInitiating = true)]
        bool DeviceRegistrujZa(String deviceKey, String token, String platforma, String verzija, Int32 zeljeniPlayerId, out DeviceDC odgovor);

        [OperationContract(IsInitiating = true)]
        bool DeviceGetKanali(String deviceKey, string token, out List<KanalDC> kanali);

        /// <summary>
        /// This and every operation below are non-initiating, so WCF rejects them as the first call
        /// on a channel; an initiating operation must run before any of them.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        bool GetPlayerId(out Int32 playerId, String serialHdd);

        [OperationContract(IsInitiating = false)]
        bool GetServerTime(out DateTime dt);

        [OperationContract(IsInitiating = false)]
        void AlivePlayer(DateTime dt);

        /// <summary>
        /// The proxyStatus parameter is typed as object, so whatever is passed must be a type the
        /// serializer knows, or sending the message fails.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        void AlivePlayerNew(DateTime dt, object? proxyStatus);

        /// <summary>
        /// Unlike GetPlaylist and NewGetPlaylist, this sends the caller's existingFiles list to the
        /// server, and the list may be null.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        bool NewSynchronize(out NewPlaylistDC playlistType1, out NewPlaylistDC playlistType2, out List<int> deleteFiles, List<NewTrackFileDC>? existingFiles);

        [OperationContract(IsInitiating = false)]
        bool GetPlaylist(out List<Int32> deleteFiles, out PlaylistDC playlistType1, out PlaylistDC playlistType2);

        [OperationContract(IsInitiating = false)]
        bool NewGetPlaylist(out List<Int32> deleteFiles, out NewPlaylistDC playlistType1, out NewPlaylistDC playlistType2);

        [OperationContract(IsInitiating = false)]
        void UpdatePlayListDownloaded();

        [OperationContract(IsInitiating = false)]
        bool GetTrackFile(out TrackFileDC trackFile);

        [OperationContract(IsInitiating = false)]
        bool NewGetTrackFile(out NewTrackFileDC trackFile);

        /// <summary>
        /// The contract itself sets no call order among DownloadTrackFileDataStart,
        /// DownloadTrackFileData and the finish calls. Any order they need is kept by the service,
        /// within one session.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        byte[] DownloadTrackFileData(int chunkSize);

        [OperationContract(IsInitiating = false)]
        void DownloadTrackFileDataStart();

        [OperationContract(IsInitiating = false)]
        void DownloadTrackFileDataFinish();

        [OperationContract(IsInitiating = false)]
        void NewDownloadTrackFileDataFinish(bool ok, string error);

        [OperationContract(IsInitiating = false)]
        bool UpdateStatistics(List<StatisticsTrackDC> statisticsTracks);

        [OperationContract(IsInitiating = false)]
        bool GetExeFiles(out List<ExeFileDC> newExeFiles, string currentExeVersion);

        [OperationContract(IsInitiating = false)]
        Int64 PrepareExeFile(ExeFileDC exeFile);

        [OperationContract(IsInitiating = false)]
        byte[] DownloadExeFileData();

        [OperationContract(IsInitiating = false)]
        bool NewGetServerInfo(out int type, out string host, out string userName, out string password, out string remoteDir);

        [OperationContract(IsInitiating = false)]
        String GetServerInfo(out string userName, out string password, out string remoteDir);

        [OperationContract(IsInitiating = false)]
        bool ForceExitProcess();

        [OperationContract(IsInitiating = false)]
        bool CanResetService();

        [OperationContract(IsInitiating = false)]
        bool ExecuteCommand(out Int32 id);

        /// <summary>
        /// Each item in arg is typed as object, so the service can only return values whose types
        /// the serializer recognises.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        bool StartExecuteCommand(out Int32 id, out List<Object>? arg);

        [OperationContract(IsInitiating = false)]
        void EndExecuteCommand(String result);

        [OperationContract(IsInitiating = false)]
        void DeleteFilesSuccess(List<int> deleteFiles);

        [OperationContract(IsInitiating = false)]
        bool IsTimeForFiles();

        [OperationContract(IsInitiating = false)]
        bool GetFileList(out List<NewTrackFileDC> list);

        //-------- TEST-------------//
        [OperationContract(IsInitiating = false)]
        bool GetBufferSize(out Int32 size);

        [OperationContract(IsInitiating = false)]
        bool SetBufferSize(Int32 size);

        [OperationContract(IsInitiating = false)]
        byte[] LinuxGetPlayList(Int32 chunkSize, Boolean start);

        //------------TEST-------------//

        [OperationContract(IsInitiating = false)]
        List<IPlayer> GetCallbackList();

        /// <summary>
        /// Because the call is one-way, it must return void and the caller continues once the
        /// message is sent, without waiting for or seeing any failure on the server.
        /// </summary>
        [OperationContract(IsInitiating = false, IsOneWay = true)]
        void TestCallback();

        [OperationContract(IsInitiating = false)]
        bool KanalGetKanali(out List<KanalDC> kanali);

        [OperationContract(IsInitiating = false)]
        bool KanalGetSeme(out List<KanalSemaDC> seme);

        [OperationContract(IsInitiating = false)]
        bool KanalGetNazivPlejera(out string naziv);
 
        /// <summary>
        /// Unlike GetPlaylist and NewGetPlaylist, the playlists here are chosen by a channel id and
        /// a starting time, odVremena, given by the caller.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        bool KanalGetPlaylist(Int32 kanalId, DateTime odVremena, out NewPlaylistDC playlistType1, out NewPlaylistDC playlistType2);

        [OperationContract(IsInitiating = false)]
        bool KanalGetTrackFile(Int32 fileId, out NewTrackFileDC trackFile);

        [OperationContract(IsInitiating = false)]
        void KanalDownloadFinish();

        [OperationContract(IsInitiating = false)]
        bool KanalUpdateStatistics(List<KanalStatistikaDC> stavke);

        [OperationContract(IsInitiating = false)]
        bool KanalGetNazivi(List<Int32> fileIds, out List<NewTrackFileDC> fajlovi);

        [OperationContract(IsInitiating=false)]
        bool SetAkcije(List<AkcijaDC> akcije);

        /// <summary>
        /// GetPostavke, SetPostavke and SetStanje all carry lists of PostavkaDC.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        bool GetPostavke(out List<PostavkaDC> postavke);

        [OperationContract(IsInitiating = false)]
        bool SetPostavke(List<PostavkaDC> postavke);

        [OperationContract(IsInitiating = false)]
        bool SetStanje(List<PostavkaDC> stanje);
    }
}
