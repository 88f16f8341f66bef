// Stand-in for the game: the video extraction machine, with its screen and the clip transfer that it runs when it
// is handed a recording: the clips' chunks arrive one a frame, a clip is ready once its chunks are in, then the
// players in the room report done one a frame, and the extraction ends.
using Photon.Pun;
using UnityEngine;

public class VideoExtractionMachine : MonoBehaviour
{
    private const int ChunksPerClip = 4;
    public RectTransform screen;
    public bool extracting;
    public int chunksReceived;
    public int chunksTotal;
    public int clipsReady;
    public int playersWaiting;

    public void ExtractVideo(CameraRecording recording)
    {
        extracting = true;
        chunksReceived = clipsReady = 0;
        chunksTotal = recording.ClipCount * ChunksPerClip;
        playersWaiting = PhotonNetwork.PlayerList.Length;
    }

    private void Update()
    {
        if (!extracting) return;
        if (chunksReceived < chunksTotal)
            clipsReady = ++chunksReceived / ChunksPerClip;
        else if (playersWaiting > 0)
            playersWaiting--;
        else
            extracting = false;
    }
}
