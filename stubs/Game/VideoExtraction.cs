// Stand-in for the game: the video extraction machine, with its screen and the state of the clip
// transfer that the machine runs (chunks received of the total, clips ready, players not yet done).
using UnityEngine;

public class VideoExtractionMachine : MonoBehaviour
{
    public RectTransform screen;
    public bool extracting;
    public int chunksReceived;
    public int chunksTotal;
    public int clipsReady;
    public int playersWaiting;
}
