/*
 * Records camera output as numbered BMP files. StartRecording fixes the capture rate, creates the
 * output folder and textures, and starts a worker thread. OnRenderImage copies the rendered image
 * into a Texture2D and queues its raw bytes once for each elapsed capture interval. EncodeAndSave
 * dequeues frames under a lock and writes each one with BitmapEncoder. StopRecording lets the
 * worker drain the queue and exit, while OnDisable stops it at once and leaves queued frames
 * unwritten.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class ScreenRecorder: MonoBehaviour, IVideoRecorder 
{
	public int frameRate = 60; // the target framerate to record at. The game will be set to run at this speed
	[Range (0.1f,1f)] // you can reduce the quality of your video in the interests of smaller filesizes
	public float quality = 1f;

	Thread encoderThread;

	RenderTexture tempRenderTexture;
	Texture2D tempTexture2D;

	float captureFrameTime;
	float lastFrameTime;
	int frameNumber;
	int savingFrameNumber;

	Queue<byte[]> frameQueue;
	readonly object frameQueueLock = new object();
	string persistentDataPath;
	int screenWidth;
	int screenHeight;

	bool threadIsProcessing;
	bool terminateThreadWhenDone;

	void Awake() 
	{ 
		// Stays disabled until StartRecording, so the capture hook is idle before then.
		enabled = false;
	}

	/// <summary>
	/// Starts the recording.
	/// </summary>
	public void StartRecording()
	{
		enabled = true;
		
		// captureFramerate makes game time advance by exactly 1/frameRate per rendered frame,
		// whatever the real time taken.
		Application.targetFrameRate = frameRate;
		Time.captureFramerate  =frameRate;//设置每秒录频条数 
		

		persistentDataPath =SaveDataSystem.GetAppPath("Video") + gameObject.name;
		print("Capturing to: "+persistentDataPath+"/");
		if(!Directory.Exists(persistentDataPath))
		{
			Directory.CreateDirectory(persistentDataPath);
			
		}
		
		// quality scales both dimensions. For example, 1920x1080 at 0.5 gives 960x540 frames.
		screenWidth = (int)(Screen.width*quality);
		screenHeight = (int)(Screen.height*quality);
		tempRenderTexture = new RenderTexture(screenWidth, screenHeight, 0);
		// RGB24 stores 3 bytes per pixel, which matches BitmapEncoder reading the raw data in
		// triples.
		tempTexture2D  = new Texture2D(screenWidth, screenHeight, TextureFormat.RGB24, false);
		frameQueue = new Queue<byte[]>();

		frameNumber = 0;
		savingFrameNumber = 0;
		captureFrameTime=1f/frameRate;
		lastFrameTime=Time.time;

        // A worker still running is told to stop and is joined before the new one starts.
        if (encoderThread != null )
		{
			if (threadIsProcessing || encoderThread.IsAlive ) 
			{
				threadIsProcessing = false;
				encoderThread.Join();
			}
		}

		threadIsProcessing = true;
		encoderThread = new Thread(EncodeAndSave);
		encoderThread.Start();
	}

	/// <summary>
	/// Stops the recording.
	/// </summary>
	public void StopRecording()
	{
		// OnRenderImage stops queueing once this is set, and the worker exits only after the queue
		// is empty, then clears the flag.
		terminateThreadWhenDone = true;
		Time.captureFramerate = -1;
	}

	/// <summary>
	/// Determines whether this instance is recording.
	/// </summary>
	/// <returns><c>true</c> if this instance is recording; otherwise, <c>false</c>.</returns>
	public bool IsRecording()
	{
		// Recording counts as active until the worker exits, which after StopRecording includes
		// draining the queue.
		return encoderThread!=null && encoderThread.IsAlive;
	}

	void OnDisable() 
	{
		threadIsProcessing = false;
	}

	/// <summary>
	/// Raises the render image event.
	/// </summary>
	/// <param name="source">Source.</param>
	/// <param name="destination">Destination.</param>
	void OnRenderImage (RenderTexture source, RenderTexture destination)
	{
		if (IsRecording () && ! terminateThreadWhenDone)
		{
			float currentTime = Time.time;
			// Counts capture-interval boundaries crossed since the last frame. For example, at 60
			// fps, going from 0.010 s to 0.045 s crosses two boundaries, since 0.045 / 0.0167
			// gives 2 and 0.010 / 0.0167 gives 0.
			int framesToCapture = (int)(currentTime/captureFrameTime) - (int)(lastFrameTime/captureFrameTime);

			if (framesToCapture > 0) 
			{
				Graphics.Blit(source,tempRenderTexture);
				RenderTexture.active = tempRenderTexture;
				tempTexture2D.ReadPixels(new Rect(0,0,screenWidth, screenHeight), 0, 0);
				RenderTexture.active = null;
			}

			// The same pixels are queued once per interval, so a long frame is repeated to keep
			// the sequence at frameRate.
			for(int i = 0; i < framesToCapture;i++)
			{
				byte[] frameData = tempTexture2D.GetRawTextureData();
				lock (frameQueueLock)
				{
					frameQueue.Enqueue(frameData);
				}
				frameNumber++;
				if (frameNumber%frameRate==0) 
					print("Frame " + frameNumber.ToString());
			}

			lastFrameTime = currentTime;
		}



		// The source always passes through to the screen, whether recording or not.
		Graphics.Blit (source,destination);
	}
	
	/// <summary>
	/// Encodes the and save.
	/// </summary>
	void EncodeAndSave()
	{
        print("SCREENRECORDER IO THREAD STARTED");
		// The lock is held only around the dequeue, so writing a file does not block the render
		// thread from queueing.
		while (threadIsProcessing)
		{

			byte[] frame = null;
			int remaining = 0;
			lock (frameQueueLock)
			{
				if (frameQueue.Count > 0)
					frame = frameQueue.Dequeue();
				remaining = frameQueue.Count;
			}

			if (frame != null) 
			{
				// Files are numbered from 0 in the order their frames were queued.
				using(FileStream fs = new FileStream(persistentDataPath+"/frame" +savingFrameNumber.ToString() + ".bmp", FileMode.Create))
				{
					BitmapEncoder.WriteBitmap(fs, screenWidth, screenHeight, frame);
					fs.Close();
				}

				savingFrameNumber ++;
				print("Saved " + savingFrameNumber.ToString() + " frames. "
					+ remaining.ToString() +" frames remaining.");

			} 
			else 
			{
				// Exits only when the queue is empty and StopRecording has been called.
				if(terminateThreadWhenDone)
					break;
				Thread.Sleep(1);
			}
		}
		// Resets both flags so a later StartRecording starts from a known state.
		terminateThreadWhenDone = false;
		threadIsProcessing = false;
		print("SCREENRECORDER IO THREAD FINISHED");
	}

    /// <summary>
    /// The IVideoRecorder entry points delegate to StartRecording and StopRecording, and
    /// BeginRecording always reports success.
    /// </summary>
    public bool BeginRecording()
    {
	    StartRecording();
	    return true;
    }

    public void EndRecording()
    {
	    StopRecording();
    }

    GameObject IVideoRecorder.gameObject => gameObject;
}
