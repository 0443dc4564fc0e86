// Plain stand-in for the audio player plug-in: a played sound is printed on the terminal.
using System;
using System.IO;

namespace Plugin.SimpleAudioPlayer
{
	public interface ISimpleAudioPlayer
	{
		bool Loop { get; set; }
		bool Load(Stream audioStream);
		void Play();
	}

	public static class CrossSimpleAudioPlayer
	{
		public static ISimpleAudioPlayer CreateSimpleAudioPlayer() => new SimpleAudioPlayerImplementation();
	}

	internal class SimpleAudioPlayerImplementation : ISimpleAudioPlayer
	{
		private long _length = -1;

		public bool Loop { get; set; }

		public bool Load(Stream audioStream)
		{
			_length = audioStream?.Length ?? -1;
			return audioStream != null;
		}

		public void Play() => Console.WriteLine(_length < 0 ? "[audio] nothing loaded" : $"[audio] played a sound of {_length} bytes");
	}
}
