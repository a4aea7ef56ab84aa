/*
 * Plays the sorted bgm mp3 files through one MediaPlayer and keeps the track index, shuffle bag,
 * back history and loop count in step with the saved settings. Next, Previous and the MediaEnded
 * handler move the index, save it and call Open only while playing or paused, so a stopped box
 * just remembers the choice for the next Start. Open resets the loop count and the last-song flag
 * before loading, and Changed fires after each visible change. Beat positions come from a
 * beats.json map keyed by track file name, read against the player's own position.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using MediaPlayer = System.Windows.Media.MediaPlayer;

namespace DaltaTra;

/// <summary>
/// Bar music from Assets/music/bgmNN.mp3.
/// </summary>
sealed class MusicBox {
	internal static readonly ImageSource Cover = new System.Windows.Media.Imaging.BitmapImage(
		new Uri("pack://application:,,,/Assets/img/bell.png"));

	readonly SeltabexSettings _settings;
	readonly string[] _tracks;
	readonly MediaPlayer _player = new();
	int _index, _plays;             // plays counts loops, not tracks
	bool _playing, _paused, _ducked;
	readonly Random _rng = new();
	readonly List<int> _order = [];  // shuffle queue
	int _played;

	public MusicBox(SeltabexSettings settings, Action bow) {
		_settings = settings;
		string folder = Path.Combine(AppContext.BaseDirectory, "Assets", "music");
		_tracks = Directory.Exists(folder)
			? [.. Directory.GetFiles(folder, "bgm*.mp3").Order()] : [];
		// A saved track beyond the list is clamped, so 7 with five tracks becomes 4.
		_index = _tracks.Length > 0 ? Math.Clamp(settings.MusicTrack, 0, _tracks.Length - 1) : 0;

		// listening time counts while the bar is playing, not on your speakers
		_player.MediaOpened += (_, _) => {
			if (_playing && _player.HasAudio) _listening.Start();
		};
		_player.MediaFailed += (_, _) => _listening.Stop();
		_player.MediaEnded += (_, _) => {
			if (!_playing) return;
			if (_settings.MusicRepeat != "one") _plays++;
			// The last-song flag, repeat mode, loop count and AtEnd together choose the outcome;
			// Replay rewinds the open media without Open, so the loop count keeps growing.
			switch (Soundtrack.End(LastSong, _settings.MusicRepeat, _plays, AtEnd)) {
				case TrackEnding.Bow : Stop(); bow(); break;
				case TrackEnding.Replay: _player.Position = TimeSpan.Zero; _player.Play(); break;
				case TrackEnding.Stop  : Stop(); break;
				case TrackEnding.Advance: Next(); break;
			}
		};
	}

	public bool Available => _tracks.Length > 0;

	readonly Dictionary<string, Grid> _grids = LoadGrids();  // beat maps, offline

	sealed record Grid(double bpm, double offset);
	/// <summary>
	/// A missing or unreadable beats.json gives an empty map, and TryBeat then reports no beat.
	/// </summary>
	static Dictionary<string, Grid> LoadGrids() {
		try { return JsonSerializer.Deserialize<Dictionary<string, Grid>>(
				File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "music", "beats.json"))) ?? []; }
		catch { return []; }
	}
	readonly Stopwatch _listening = new(); // music time, not a clock
	internal TimeSpan PlayTime => _listening.Elapsed;
	readonly List<int> _history = [];

	/// <summary>The song's beat, straight from its own clock.</summary>
	public bool TryBeat(out double beats, out double bpm) {
		beats = bpm = 0;
		if (!_playing || !_player.HasAudio) return false;
		if (!_grids.TryGetValue(Path.GetFileNameWithoutExtension(_tracks[_index]), out var grid))
			return false;
		bpm = grid.bpm;
		// With bpm 120, offset 0.5 and position 2.5 s, this gives (2.5 - 0.5) * 120 / 60 = 4
		// beats; before the offset it is negative.
		beats = (_player.Position.TotalSeconds - grid.offset) * grid.bpm / 60;
		return true;
	}

	public void Previous() {
		if (!Available) return;
		// restart once in, like every player ever
		if (_playing && _player.Position.TotalSeconds > 3) {
			_player.Position = TimeSpan.Zero;
			_plays = 0;                       // and the one-loop-then-next rule starts over
			LastSong = false;                 // a bow was planned, but now they want to hear it again
			Changed?.Invoke();
			return;
		}
		// History is used first; without it the index wraps, so index 0 of five tracks goes to 4.
		if (_history.Count > 0) { _index = _history[^1]; _history.RemoveAt(_history.Count - 1); }
		else _index = (_index - 1 + _tracks.Length) % _tracks.Length;
		_settings.MusicTrack = _index; _settings.Save();
		if (_playing || _paused) Open();
	}

	/// <summary>
	/// With four shuffled tracks the bag holds the other three, so after three Next calls _played
	/// is 3, the bag is empty and the end is reached.
	/// </summary>
	bool AtEnd => _settings.MusicShuffle ? _order.Count == 0 && _played >= _tracks.Length - 1 : _index == _tracks.Length - 1;

	public bool Playing => _playing;
	public bool Paused => _paused;
	/// <summary>Where the song is and how long it runs, for the score to line itself up.</summary>
	public (double Position, double Duration) Timeline =>
		(_player.Position.TotalSeconds,
		 _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan.TotalSeconds : 0);
	public void PlayPause() {
		if (!_playing) { Toggle(true); return; }
		_player.Pause();
		_listening.Stop();
		_playing = false; _paused = true;
		// Pausing also saves the music as off, while the open media stays ready to resume.
		_settings.MusicOn = false; _settings.Save();
		Changed?.Invoke();
	}

	public string Title => $"Bar music {_index + 1:00} / {_tracks.Length:00}";
	public void Toggle(bool save = true) {
		if (_playing) Stop(); else Start();
		if (save) { _settings.MusicOn = _playing; _settings.Save(); }
	}
	public void Start() {
		if (!Available || _playing) return;
		_playing = true;
		// Resuming continues the media that is already open instead of reopening it at the start.
		if (_paused) { _paused = false; _player.Play(); if (_player.HasAudio) _listening.Start(); Changed?.Invoke(); }
		else Open();
	}
	public void Stop() {
		_playing = _paused = false;
		_listening.Stop();
		LastSong = false;
		_player.Stop();
		// Closing releases the media, and with _paused cleared the next Start goes through Open.
		_player.Close();
		Changed?.Invoke();
	}

	public void Next() {
		if (!Available) return;
		_history.Add(_index);
		// History keeps the last 50 tracks and drops the oldest.
		if (_history.Count > 50) _history.RemoveAt(0);
		if (_settings.MusicShuffle && _tracks.Length > 1) {
			// shuffle bag: every track once, in its own pseudo-random order
			if (_order.Count == 0) _order.AddRange(Enumerable.Range(0, _tracks.Length).Where(i => i != _index).OrderBy(_ => _rng.Next()));
			_index = _order[0]; _order.RemoveAt(0);
			_played++;
		} else _index = (_index + 1) % _tracks.Length;
		_settings.MusicTrack = _index;
		_settings.Save();
		if (_playing || _paused) Open(); // while playing or paused
	}

	public bool Ducked {
		set { if (_ducked == value) return; _ducked = value; Apply(); }
	}

	public void SetShuffle(bool on) {
		// Emptying the bag and the count makes AtEnd start over with the new mode.
		_settings.MusicShuffle = on; _order.Clear(); _played = 0; _settings.Save();
	}
	public void SetRepeat(string mode) {
		_settings.MusicRepeat = mode; _settings.Save();
	}
	public void SetVolume(double v) {
		_settings.MusicVolume = Math.Clamp(v, 0, 1); Apply();
	}
	public bool LastSong { get; private set; }
	public void ToggleLastSong() {
		if (!Playing) return;
		LastSong = !LastSong;
		Changed?.Invoke();
	}
	public event Action? Changed;
	/// <summary>
	/// A volume of 0.8 while ducked plays at 0.28.
	/// </summary>
	public void Apply() => _player.Volume = _settings.MusicVolume * (_ducked ? 0.35 : 1);

	void Open() {
		_listening.Stop();
		_plays = 0;
		LastSong = false;
		// The same volume is applied again after every load.
		_player.Open(new Uri(_tracks[_index]));
		Apply();
		if (_playing) _player.Play();
		Changed?.Invoke();
	}
}
