/*
 * Drives a Godot scene that moves through four screens: a title, the turn-based map game, a
 * victory or defeat result, and scrolling credits. All game rules live in GameManager. This node
 * turns key presses and map clicks into calls on it, then calls Refresh. Refresh picks the visible
 * root from _phase, redraws the active screen from the model, recolours the province map and
 * starts or stops the three music players. During play, _state steps through a small digit-key
 * menu, and its picks wait in _attackFrom, _attackTo, _assignTarget and the
 * _selectable/_assignCandidates lists until the command runs. A won or lost game sets _endPending;
 * _Process counts down the hold (paused while a critical-hit animation plays), and a fade tween
 * then switches _phase to GameOver.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Godot;

/// <summary>
/// メイン UI ＋ ゲームフロー（タイトル・対戦・勝敗演出・クレジット）。ロジックは GameManager に委譲する。
///
/// UI は Refresh でモデルから都度組み立て直す。
/// 画面の状態は GamePhase（タイトル／対戦／決着／クレジット）と、対戦中の操作状態 UiState を分けて持つ。
/// </summary>

public partial class Main : Node2D
{
	// ---- ゲーム本体 ----

	private GameManager _gameManager;

	private Label _label;                          // 旧テキスト表示用（Refresh で常に非表示）

	// ---- 状態 ----

	/// <summary>画面の状態（タイトル／プレイ中／決着／クレジット）。</summary>
	private enum GamePhase
	{
		Title,
		Playing,
		GameOver,
		Credits,
	}

	/// <summary>
	/// Decides which root Refresh shows, which handler _UnhandledInput calls and which music
	/// UpdateBgm plays.
	/// </summary>
	private GamePhase _phase;

	/// <summary>プレイ中の操作状態（数字キーで選ぶ段階）。</summary>
	private enum UiState
	{
		MainMenu,
		SelectAttackFrom,
		SelectAttackTo,
		SelectAttackForce,
		SelectAssignGeneral,
	}

	/// <summary>
	/// Only matters while _phase is Playing. It selects both the digit handler in
	/// HandlePlayingInput and the text AppendMenu writes, so those two switches must stay in step.
	/// </summary>
	private UiState _state;

	// ---- 決着演出 ----

	private bool _playerWon;                 // 勝利か敗北か

	/// <summary>
	/// Set once when the end is detected and shown by RenderVictory or RenderDefeat; reset to 0 on
	/// a new or loaded game.
	/// </summary>
	private int _finalRound;                 // 終局時のラウンド数（TurnNumber+1）

	/// <summary>決着の台詞を読ませてから結果画面へ移るまでの待ち時間（Enter で飛ばせる）</summary>
	private const double EndHoldSeconds = 2.6;

	// ---- 勝敗判定 ----

	private bool _endPending;                // 決着を検出し、結果画面への切り替えを待っている

	/// <summary>
	/// Counts down in _Process from EndHoldSeconds. A confirm key sets it to 0, so the next frame
	/// starts the fade.
	/// </summary>
	private double _endHold;                 // 決着台詞を読める待ち時間の残り

	/// <summary>
	/// Compared with Territory.Owner strings throughout, so it must equal the owner name
	/// GameManager uses for this faction.
	/// </summary>
	private const string Player = "蜀"; // プレイヤー勢力（常に蜀）

	// ---- 中央の領地（選択中・クリックで更新） ----

	/// <summary>地図クリックで選択中の領地</summary>
	private Territory _selectedTerritory;

	// ---- 攻撃選択の一時保持 ----

	private Territory _attackFrom;   // 出撃元

	private Territory _attackTo;     // 攻撃先

	// ---- 武将配属の一時保持 ----

	private Territory _assignTarget;               // 配属先の領地

	// ---- 対戦 UI ----
	private Control _mapRoot;                       // まとめて表示／非表示を切り替える対戦 UI のルート
	// ---- UI ノード（Refresh で中身を更新） ----

	private Label _roundLabel;                     // ラウンドとプレイヤー勢力
	private Label _foodWarnLabel;                  // 兵糧不足の警告
	private Label _commandLabel;                   // メニュー／対象選択の表示
	private Label _detailLabel;                    // 選択中の領地の詳細
	private TextureRect _govPortrait;              // 太守の武将画像
	private Label _messageLabel;                   // メッセージログ
	private TextureRect _critPortrait;             // 会心演出の武将画像
	private Label _critLabel;                      // 会心演出の文字
	private bool _critPlaying;                     // 会心演出中
	private Tween _critTween;                      // 会心演出のトゥイーン（次の演出の前に止める）
	private AudioStreamPlayer _critAudio;          // 会心の効果音

	// ---- BGM（タイトル／プレイ中はループ再生。決着・クレジットで切り替える）----
	private AudioStreamPlayer _bgmPlayer;

	// エンド曲：勝利画面とクレジットでループ再生する。
	private AudioStreamPlayer _endBgmPlayer;

	private const float EndBgmVolumeDb = -9f;

	// ゲームオーバー曲：敗北時のみ流す。
	private AudioStreamPlayer _gameOverBgmPlayer;

	private const string GameOverBgmPath = "res://assets/bgm/gameover.ogg";

	private const float GameOverBgmVolumeDb = -13f;

	private const string PlayBgPath = "res://assets/play_bg.png";

	/// <summary>
	/// 対戦背景画像の上に重ねる黒の濃さ。0 で画像そのまま、1 で真っ黒。
	/// </summary>
	[Export(PropertyHint.Range, "0,1,0.01")]
	public float PlayBgOverlayAlpha = 0.35f;

	/// <summary>情報パネル下地の黒の濃さ。</summary>
	[Export(PropertyHint.Range, "0,1,0.01")]
	public float PanelBackingAlpha = 0.6f;        // 0 で無し／1 で不透明

	private readonly List<ColorRect> _panelBackings = new List<ColorRect>(); // BuildMapUi で作るパネル下地（Refresh で色を更新）

	private ColorRect _playBgOverlay;
	private Node2D _provinceMap;                   // クリックで領地を選ぶ地図
	private const string BgmPath = "res://assets/bgm/tunesmith_-_dream.mp3";

	/// <summary>レイアウトの設計解像度。実際の表示領域 ÷ 設計解像度 で拡大／縮小する。</summary>
	private const float DesignWidth = 1500f, DesignHeight = 1040f;

	private const float BgmVolumeDb = -10f;
	private readonly Dictionary<string, Label> _factionStats = new Dictionary<string, Label>();       // 勢力ごとの資金・食料表示

	private readonly Dictionary<string, TerritoryView> _territoryViews = new Dictionary<string, TerritoryView>(); // 領地名 → 領地パネル

	private readonly List<string> _messages = new List<string>(); // メッセージログ

	/// <summary>
	/// Starts at the design size. Each Build*Ui call overwrites it with the real viewport size, or
	/// with the design size again when the viewport reports under 1 pixel on either axis.
	/// </summary>
	private Vector2 _vp = new Vector2(DesignWidth, DesignHeight);
	/// <summary>
	/// Generals offered in the assignment step, in faction order minus the target's current
	/// governor; digit d picks index d-1.
	/// </summary>
	private List<General> _assignCandidates = new List<General>();
	/// <summary>
	/// Numbered list for the attack steps: own territories while choosing the source, then every
	/// non-own territory while choosing the target; digit d picks index d-1.
	/// </summary>
	private List<Territory> _selectable = new List<Territory>();
	/// <summary>
	/// Uniform scale that keeps the aspect ratio, because the smaller ratio wins. At 1920x1080 it
	/// is min(1.28, 1.038) ≈ 1.038, so a 100-unit design distance becomes about 104 pixels.
	/// </summary>
	private float ScaleXy => Mathf.Min(_vp.X / DesignWidth, _vp.Y / DesignHeight); // 設計解像度に対する拡大率

	// ---- 武将画像（<武将名>.png） ----
	private const string GeneralPortraitDir = "res://assets/generals/";

	private readonly Dictionary<string, Texture2D> _portraitCache = new Dictionary<string, Texture2D>(); // 見つからなかった武将は null を記録

	private static readonly string[] EndBgmPaths = { "res://assets/bgm/happy_end.ogg", "res://assets/bgm/happy_end.wav" }; // 先に見つかったものを使う

	/// <summary>
	/// Design size of each territory panel; BuildMapUi scales it through S.
	/// </summary>
	private static readonly Vector2 PanelSize = new Vector2(466f, 150f);

	/// <summary>
	/// Design-space top-left corners of the six territory panels, keyed by territory name.
	/// RenderPlaying only updates a panel whose key equals a GameManager territory name.
	/// </summary>
	private static readonly Dictionary<string, Vector2> TerritoryPositions = new Dictionary<string, Vector2>() { { "漢中", new Vector2(30f, 185f) }, { "鄴", new Vector2(517f, 185f) }, { "許昌", new Vector2(1004f, 185f) }, { "成都", new Vector2(30f, 360f) }, { "江夏", new Vector2(517f, 360f) }, { "建業", new Vector2(1004f, 360f) }, };

	/// <summary>
	/// Pairs a panel's coloured background with its text label, so RenderPlaying can recolour and
	/// rewrite both for each territory.
	/// </summary>
	private sealed class TerritoryView
	{
		public ColorRect Bg;
		public Label Text;
	}

	/// <summary>
	/// 陣営の表示色。
	/// </summary>
	internal static Color FactionColor(string faction) =>
		faction switch
		{
			"魏" => new Color(0.2f, 0.42f, 0.85f, 1f),
			"蜀" => new Color(0.16f, 0.62f, 0.34f, 1f),
			"呉" => new Color(0.83f, 0.27f, 0.27f, 1f),
			_ => new Color(0.4f, 0.4f, 0.44f, 1f),
		};

	private Control _titleRoot;                    // タイトル画面一式のルート

	private Label _titlePrompt;                    // 開始の案内（点滅）

	private Label _titleSaveHint;                  // 「続きから」：セーブがあるときだけ出す。

	private const string TitleBgPath = "res://assets/title/title_bg.png";

	private Control _victoryRoot;                  // 勝利画面のルート

	private Label _victoryStats;
	private Label _victoryPrompt;

	private const string EndBgPath = "res://assets/end_bg.png";

	private Control _defeatRoot;                   // 敗北画面のルート

	private Label _defeatStats;
	private Label _defeatPrompt;

	private const string DefeatBgPath = "res://assets/defeat_bg.png";

	private Control _creditsRoot;                   // クレジット画面のルート

	private RichTextLabel _creditsText;
	/// <summary>
	/// Current top edge of the credits text in pixels; UpdateCreditsScroll decreases it every
	/// frame.
	/// </summary>
	private double _creditsScrollY;
	/// <summary>
	/// Height of the credits text, measured when credits start; used to tell when its last line has
	/// left the screen.
	/// </summary>
	private float _creditsContentHeight;
	/// <summary>
	/// Given in design pixels per second and multiplied by ScaleXy, so the pace follows the layout
	/// scale.
	/// </summary>
	private const float CreditsScrollSpeed = 80f;

	private ColorRect _fadeOverlay;                 // 結果画面へ切り替えるときの暗転

	/// <summary>
	/// Kept so that ResetEndSequence, or a new StartEndTransition, can kill a running fade before
	/// its callback changes _phase.
	/// </summary>
	private Tween _fadeTween;

	/// <summary>
	/// Looks up &lt;name&gt;.png under GeneralPortraitDir once per name and caches the result,
	/// including null for a missing or failed image, so later calls for the same general return at
	/// once. A null or empty name returns null without touching the cache.
	/// </summary>
	private Texture2D GetGeneralPortrait(string name)
	{
		if (string.IsNullOrEmpty(name))
			return null;
		if (_portraitCache.TryGetValue(name, out Texture2D cached))
			return cached;

		Texture2D texture = null;
		string path = GeneralPortraitDir + name + ".png";
		try
		{
			// Exists is checked first, so a missing file just yields null. Only an exception
			// thrown during the load reaches the catch, which logs a warning.
			if (ResourceLoader.Exists(path))
				texture = GD.Load<Texture2D>(path);
		}
		catch (Exception e)
		{
			GD.PushWarning($"武将画像の読み込みに失敗: {path} ({e.Message})");
			texture = null;
		}
		_portraitCache[name] = texture;
		return texture;
	}

	/// <summary>
	/// Builds every screen once under one CanvasLayer. The order sets the drawing order: map UI,
	/// title, victory, defeat, credits, and last the fade overlay, so the overlay covers all the
	/// others.
	/// </summary>
	public override void _Ready()
	{
		var canvas = new CanvasLayer();
		AddChild(canvas);

		_label = new Label();
		_label.Position = new Vector2(20f, 16f);
		_label.AddThemeFontSizeOverride("font_size", 28);
		_label.AddThemeConstantOverride("line_spacing", 8);
		canvas.AddChild(_label);

		BuildMapUi(canvas);
		BuildTitleUi(canvas);
		BuildVictoryUi(canvas);
		BuildDefeatUi(canvas);
		BuildCreditsUi(canvas);
		BuildFadeOverlay(canvas);
		// Adds the three music players; they stay silent until Refresh calls UpdateBgm.
		SetupBgm();

		// The province map is a scene child found by name. When it is absent, the rest of _Ready
		// still runs and no region clicks are connected.
		_provinceMap = GetNodeOrNull<Node2D>("ProvinceMap2D_Main");
		ProvinceMapBridge.AssignTerritoriesByPosition(_provinceMap);
		if (_provinceMap != null && _mapRoot != null)
		{
			// 地図を対戦 UI の背景の直後に付け替える
			_provinceMap.GetParent().RemoveChild(_provinceMap);
			_mapRoot.AddChild(_provinceMap);
			// Inserting at the overlay's index + 1 puts the map above the background image and its
			// darkening rect, and below the panels added after them. With BuildMapUi's order of
			// base rect, image, overlay, that index is 3.
			int index = _playBgOverlay != null ? _playBgOverlay.GetIndex() + 1 : 1;
			_mapRoot.MoveChild(_provinceMap, index);
			PlaceProvinceMap();
			// The signal delivers region, layer and mouse button; OnRegionClicked keeps only left
			// clicks.
			_provinceMap.Connect("region_clicked", Callable.From<GodotObject, GodotObject, long>(OnRegionClicked));
		}

		// The game starts on the title with no GameManager. RenderPlaying and the map recolour are
		// only reached after StartNewGame or LoadGame creates one.
		_phase = GamePhase.Title;
		Refresh();
	}

	/// <summary>
	/// Creates a fresh GameManager, routes its log and critical-hit callbacks into this node, and
	/// clears every pick and all end state, so nothing from a previous run carries into the new
	/// one.
	/// </summary>
	private void StartNewGame()
	{
		_gameManager = new GameManager();
		_gameManager.SetupInitialData();
		// Messages from GameManager go straight into _messages and appear on the next Refresh.
		_gameManager.LogSink = msg => _messages.Add(msg);
		_gameManager.OnCritical = (general, effect) => PlayCritAnimation(general, effect);
		_messages.Clear();
		_state = UiState.MainMenu;
		_attackFrom = null;
		_attackTo = null;
		_assignTarget = null;
		_assignCandidates.Clear();
		_selectable.Clear();
		_selectedTerritory = null;
		_playerWon = false;
		_finalRound = 0;
		// Also kills a running fade tween. Otherwise its callback could set _phase to GameOver in
		// the middle of the new game.
		ResetEndSequence();
		_phase = GamePhase.Playing;
		AddMessage("蜀の指揮を執れ。数字キーでコマンドを選べ。");
		Refresh();
	}

	/// <summary>
	/// Replaces the message log with one success or failure line; the game state itself is
	/// unchanged.
	/// </summary>
	private void SaveGame()
	{
		_messages.Clear();
		if (SaveSystem.Save(_gameManager))
			AddMessage("セーブしました（user://savegame.json）");
		else
			AddMessage("セーブに失敗しました");
		Refresh();
	}

	/// <summary>
	/// Loads into a new GameManager and only swaps it in when SaveSystem.Load reports success. A
	/// failed load returns with the current phase and data unchanged; a successful one resets the
	/// same UI state as StartNewGame.
	/// </summary>
	private void LoadGame()
	{
		var loaded = new GameManager();
		if (!SaveSystem.Load(loaded))
			return;

		_gameManager = loaded;
		_gameManager.LogSink = msg => _messages.Add(msg);
		_gameManager.OnCritical = (general, effect) => PlayCritAnimation(general, effect);
		_messages.Clear();
		_state = UiState.MainMenu;
		_attackFrom = null;
		_attackTo = null;
		_assignTarget = null;
		_assignCandidates.Clear();
		_selectable.Clear();
		_selectedTerritory = null;
		_playerWon = false;
		_finalRound = 0;
		ResetEndSequence();
		_phase = GamePhase.Playing;
		AddMessage("セーブデータから再開した。");
		Refresh();
	}

	/// <summary>
	/// Only fresh key presses count: releases and auto-repeat echoes are dropped, so holding a
	/// digit runs its command once. F2 takes a screenshot in every phase; every other key goes to
	/// the current phase's handler.
	/// </summary>
	public override void _UnhandledInput(InputEvent @event)
	{
		if (@event is not InputEventKey key)
			return;
		if (!key.Pressed || key.Echo)
			return;

		if (key.Keycode == Key.F2)
		{
			CaptureScreenshot();
			return;
		}

		switch (_phase)
		{
			case GamePhase.Title:
				HandleTitleInput(key);
				return;
			case GamePhase.Playing:
				HandlePlayingInput(key);
				return;
			case GamePhase.GameOver:
				HandleGameOverInput(key);
				return;
			case GamePhase.Credits:
				HandleCreditsInput(key);
				return;
		}
	}

	private void CaptureScreenshot()
	{
		Image image = GetViewport().GetTexture().GetImage();
		if (image == null)
		{
			GD.Print("[SS] 画像の取得に失敗");
			return;
		}
		string fileName = "screenshot_" + Time.GetDatetimeStringFromSystem(false, true).Replace(":", "-").Replace(" ", "_") + ".png";
		string path = "user://" + fileName;
		Error err = image.SavePng(path);
		if (err == Error.Ok)
		{
			GD.Print("[SS] 保存しました: " + ProjectSettings.GlobalizePath(path));
			return;
		}
		GD.Print($"[SS] 保存に失敗しました({err}): {path}");
	}

	/// <summary>
	/// Enter, keypad Enter or Space starts a new game. L loads only when a save exists, which
	/// matches the hint RenderTitle shows.
	/// </summary>
	private void HandleTitleInput(InputEventKey key)
	{
		if (IsConfirmKey(key.Keycode))
		{
			StartNewGame();
			return;
		}
		if (key.Keycode == Key.L && SaveSystem.SaveExists())
			LoadGame();
	}

	/// <summary>
	/// On the victory screen, confirm moves on to the credits. On the defeat screen, confirm starts
	/// a new game. Esc quits the application on both.
	/// </summary>
	private void HandleGameOverInput(InputEventKey key)
	{
		if (_playerWon)
		{
			if (IsConfirmKey(key.Keycode))
			{
				StartCredits();
				return;
			}
			if (key.Keycode == Key.Escape)
				GetTree().Quit();
			return;
		}

		if (IsConfirmKey(key.Keycode))
		{
			StartNewGame();
			return;
		}
		if (key.Keycode == Key.Escape)
			GetTree().Quit();
	}

	/// <summary>
	/// Any key press except F2 (handled earlier) ends the credits and returns to the title.
	/// </summary>
	private void HandleCreditsInput(InputEventKey key)
	{
		GoToTitle();
	}

	private bool IsConfirmKey(Key kc)
	{
		return kc == Key.Enter || kc == Key.KpEnter || kc == Key.Space;
	}

	/// <summary>
	/// Routes play-phase keys. S saves only from the main menu, digits go to the handler for the
	/// current _state, and any other key is ignored.
	/// </summary>
	private void HandlePlayingInput(InputEventKey key)
	{
		// While an ending is pending or fading out to the result, every key except confirm is
		// ignored. This stops commands after the game is decided.
		if (_endPending || _fadeOverlay?.Visible == true)
		{
			// 決着台詞の待ちを飛ばす
			if (IsConfirmKey(key.Keycode))
				_endHold = 0d;
			return;
		}

		if (key.Keycode == Key.S && _state == UiState.MainMenu)
		{
			SaveGame();
			return;
		}

		// -1 means the key was not a digit.
		int digit = GetDigit(key.Keycode);
		if (digit < 0)
			return;

		switch (_state)
		{
			case UiState.MainMenu:
				HandleMainMenu(digit);
				return;
			case UiState.SelectAttackFrom:
				HandleAttackFrom(digit);
				return;
			case UiState.SelectAttackTo:
				HandleAttackTo(digit);
				return;
			case UiState.SelectAttackForce:
				HandleAttackForce(digit);
				return;
			case UiState.SelectAssignGeneral:
				HandleAssignGeneral(digit);
				return;
		}
	}

	/// <summary>
	/// Maps top-row and keypad digit keys to 0-9 by their offset from Key0 or Kp0; for example, Kp7
	/// gives 7. This relies on each set of key codes being consecutive.
	/// </summary>
	private int GetDigit(Key kc)
	{
		if (kc >= Key.Key0 && kc <= Key.Key9)
			return (int)(kc - Key.Key0);
		if (kc >= Key.Kp0 && kc <= Key.Kp9)
			return (int)(kc - Key.Kp0);
		return -1;
	}

	/// <summary>
	/// Digits 1-3 run a domestic command on the clicked territory, 4 begins the attack steps, 5
	/// ends the turn and 6 begins a governor assignment. Digits 0 and 7-9 do nothing here.
	/// </summary>
	private void HandleMainMenu(int d)
	{
		switch (d)
		{
			case 1:
				RunDomesticOnSelected(1);
				return;
			case 2:
				RunDomesticOnSelected(2);
				return;
			case 3:
				RunDomesticOnSelected(3);
				return;
			case 4:
				BeginAttack();
				return;
			case 5:
				EndPlayerTurn();
				return;
			case 6:
				BeginAssign();
				return;
		}
	}

	/// <summary>
	/// Guards the commands that act on the clicked territory. With nothing selected, or with a
	/// territory not owned by Player, it replaces the log with a hint, refreshes and returns false.
	/// </summary>
	private bool EnsureOwnSelectedTerritory()
	{
		if (_selectedTerritory == null)
		{
			_messages.Clear();
			AddMessage("領地を選択してください（地図をクリック）");
			Refresh();
			return false;
		}
		if (_selectedTerritory.Owner != Player)
		{
			_messages.Clear();
			AddMessage("自分の領地を選んでください");
			Refresh();
			return false;
		}
		return true;
	}

	/// <summary>
	/// Command 1 calls agriculture, 2 commerce and 3 recruitment on GameManager. Any other value
	/// only clears the log and refreshes.
	/// </summary>
	private void RunDomesticOnSelected(int command)
	{
		if (!EnsureOwnSelectedTerritory())
			return;

		Territory territory = _selectedTerritory;
		_messages.Clear();
		switch (command)
		{
			case 1:
				_gameManager.DevelopAgriculture(territory);
				break;
			case 2:
				_gameManager.DevelopCommerce(territory);
				break;
			case 3:
				_gameManager.RecruitRepeatedly(territory);
				break;
		}
		Refresh();
	}

	/// <summary>
	/// The source list holds every Player-owned territory, whatever its troop count; the map
	/// selection plays no part in attacks.
	/// </summary>
	private void BeginAttack()
	{
		_selectable = ShuTerritories();
		_state = UiState.SelectAttackFrom;
		Refresh();
	}

	/// <summary>
	/// 0 backs out. A digit outside 1..Count is ignored, so a stray key leaves the prompt in place.
	/// A valid pick stores the source and rebuilds _selectable as every non-Player territory for
	/// the target step.
	/// </summary>
	private void HandleAttackFrom(int d)
	{
		if (d == 0)
		{
			BackToMainMenu();
			return;
		}
		if (d < 1 || d > _selectable.Count)
			return;

		_attackFrom = _selectable[d - 1];
		_selectable = EnemyTerritories();
		_state = UiState.SelectAttackTo;
		Refresh();
	}

	/// <summary>
	/// Same 1-based pick as HandleAttackFrom, over the enemy list built there. The chosen target
	/// waits in _attackTo for the force step.
	/// </summary>
	private void HandleAttackTo(int d)
	{
		if (d == 0)
		{
			BackToMainMenu();
			return;
		}
		if (d < 1 || d > _selectable.Count)
			return;

		_attackTo = _selectable[d - 1];
		_state = UiState.SelectAttackForce;
		Refresh();
	}

	/// <summary>
	/// Turns the digit into a troop count from the source's current troops, using integer division.
	/// For 25 troops, 1 gives 12, 2 gives 25*8/10 = 20 and 3 gives 25. Digits 4-9 are ignored.
	/// </summary>
	private void HandleAttackForce(int d)
	{
		if (d == 0)
		{
			BackToMainMenu();
			return;
		}

		int troops = _attackFrom.Troops;
		int force;
		switch (d)
		{
			case 1:
				force = troops / 2;
				break;
			case 2:
				force = troops * 8 / 10;
				break;
			case 3:
				force = troops;
				break;
			default:
				return;
		}
		// A result of 0 (half of 1 troop, or any option at 0 troops) is raised to 1, so
		// GameManager.Attack always receives at least 1.
		if (force < 1)
			force = 1;

		_messages.Clear();
		// The log is cleared first, so the battle messages arriving through LogSink are the only
		// ones shown.
		_gameManager.Attack(_attackFrom, _attackTo, force);
		// When this attack decides the game, the end sequence takes over and the menu reset is
		// skipped, so the end text stays on screen.
		if (CheckEndAndMaybeFinish())
			return;
		BackToMainMenu();
	}

	/// <summary>
	/// Requires an owned, selected territory. Candidates are all Player generals except that
	/// territory's current governor, including generals already governing elsewhere, who will be
	/// moved.
	/// </summary>
	private void BeginAssign()
	{
		if (!EnsureOwnSelectedTerritory())
			return;

		_assignTarget = _selectedTerritory;
		Faction shu = _gameManager.GetFaction(Player);
		_assignCandidates.Clear();
		if (shu != null)
		{
			foreach (General general in shu.Generals)
			{
				if (general != _assignTarget.Governor)
					_assignCandidates.Add(general);
			}
		}
		_state = UiState.SelectAssignGeneral;
		Refresh();
	}

	/// <summary>
	/// 0 backs out, 8 removes the governor, and any other digit in range picks candidate d-1.
	/// </summary>
	private void HandleAssignGeneral(int d)
	{
		if (d == 0)
		{
			BackToMainMenu();
			return;
		}
		// When the territory has no governor, 8 simply returns to the menu without a message.
		if (d == 8)
		{
			// 太守を外して待機に戻す
			if (_assignTarget.Governor != null)
			{
				_messages.Clear();
				AddMessage(_assignTarget.Name + " の太守 " + _assignTarget.Governor.Name + " を外し、待機に戻した");
				_gameManager.AssignGovernor(_assignTarget, null);
			}
			BackToMainMenu();
			return;
		}
		if (d < 1 || d > _assignCandidates.Count)
			return;

		General general = _assignCandidates[d - 1];
		// The general's old post and the target's old governor are read before AssignGovernor
		// changes them. This lets the messages say where the general came from and who was
		// displaced.
		Territory previous = _gameManager.GetAssignedTerritory(general);
		General oldGovernor = _assignTarget.Governor;
		_messages.Clear();
		_gameManager.AssignGovernor(_assignTarget, general);
		string from = previous != null ? "(" + previous.Name + "から移動)" : "(待機から)";
		AddMessage($"{general.Name}(戦{general.CombatBonus}/政{general.Politics}) を {_assignTarget.Name} の太守に配属 {from}");
		if (oldGovernor != null)
			AddMessage(oldGovernor.Name + " は待機に戻った");
		BackToMainMenu();
	}

	/// <summary>
	/// Runs the two AI factions in a fixed order, 魏 then 呉, each only if GetFaction still returns
	/// it. Then it advances the turn and checks for an end before showing the menu again.
	/// </summary>
	private void EndPlayerTurn()
	{
		_messages.Clear();
		AddMessage("―― 蜀 の手番終了。魏・呉 が動く ――");
		// Reset here, before either AI turn runs.
		_gameManager.CombatThisRound = false;
		Faction wei = _gameManager.GetFaction("魏");
		Faction wu = _gameManager.GetFaction("呉");
		if (wei != null)
			_gameManager.RunFactionAI(wei);
		if (wu != null)
			_gameManager.RunFactionAI(wu);
		_gameManager.AdvanceTurn();
		if (CheckEndAndMaybeFinish())
			return;
		_state = UiState.MainMenu;
		Refresh();
	}

	/// <summary>
	/// Lets GameManager run its own end check, then decides the outcome from Player's territory
	/// count: owning all territories starts victory, owning none starts defeat. Returns true when
	/// an end sequence started, so callers skip their usual menu reset.
	/// </summary>
	private bool CheckEndAndMaybeFinish()
	{
		_gameManager.CheckGameEnd();
		int owned = CountOwned(Player);
		int total = _gameManager.Territories.Count;
		if (owned == total)
		{
			BeginVictorySequence();
			return true;
		}
		if (owned == 0)
		{
			BeginDefeatSequence();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Ignored when an end is already pending. Records the result and round for the result screen,
	/// logs the closing lines and starts the EndHoldSeconds countdown that _Process runs.
	/// </summary>
	private void BeginVictorySequence()
	{
		if (_endPending)
			return;
		_playerWon = true;
		// Uses the same +1 as the round label in RenderPlaying: TurnNumber 4 shows and records
		// round 5.
		_finalRound = _gameManager.TurnNumber + 1;
		AddMessage("―― 蜀が全土を制した ――");
		AddMessage("天下統一を成し遂げた！");
		_endPending = true;
		_endHold = EndHoldSeconds;
		Refresh();
	}

	/// <summary>
	/// Mirrors BeginVictorySequence with _playerWon false, which later selects the defeat screen,
	/// its music and its input handling.
	/// </summary>
	private void BeginDefeatSequence()
	{
		if (_endPending)
			return;
		_playerWon = false;
		_finalRound = _gameManager.TurnNumber + 1;
		AddMessage("―― 蜀は最後の領地を失った ――");
		AddMessage("敗北 ―― 志半ばに、乱世へ消える");
		_endPending = true;
		_endHold = EndHoldSeconds;
		Refresh();
	}

	/// <summary>
	/// Returns the end machinery to idle: no pending end, no hold time, no running fade, and a
	/// hidden, fully transparent overlay.
	/// </summary>
	private void ResetEndSequence()
	{
		_endPending = false;
		_endHold = 0d;
		if (_fadeTween != null && _fadeTween.IsValid())
			_fadeTween.Kill();
		if (_fadeOverlay != null)
		{
			_fadeOverlay.Visible = false;
			_fadeOverlay.Modulate = new Color(1f, 1f, 1f, 0f);
		}
	}

	/// <summary>
	/// Fades the black overlay in over 0.6 s and switches _phase to GameOver while the screen is
	/// fully black. It then fades out over 0.6 s and hides the overlay. Without an overlay it
	/// switches at once.
	/// </summary>
	private void StartEndTransition()
	{
		if (_fadeOverlay == null)
		{
			_phase = GamePhase.GameOver;
			Refresh();
			return;
		}
		if (_fadeTween != null && _fadeTween.IsValid())
			_fadeTween.Kill();

		// 暗転 → 結果画面へ切り替え → 明転
		_fadeOverlay.Visible = true;
		// Each fade starts from alpha 0, whatever alpha a killed earlier fade left behind.
		_fadeOverlay.Modulate = new Color(1f, 1f, 1f, 0f);
		_fadeTween = CreateTween();
		_fadeTween.TweenProperty(_fadeOverlay, "modulate:a", 1f, 0.6f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		_fadeTween.TweenCallback(Callable.From(() =>
		{
			_phase = GamePhase.GameOver;
			Refresh();
		}));
		_fadeTween.TweenProperty(_fadeOverlay, "modulate:a", 0f, 0.6f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		_fadeTween.TweenCallback(Callable.From(() =>
		{
			_fadeOverlay.Visible = false;
		}));
	}

	/// <summary>
	/// Clears the attack and assignment picks. _selectable is left as it is, because BeginAttack
	/// rebuilds it before anything reads it again.
	/// </summary>
	private void BackToMainMenu()
	{
		_state = UiState.MainMenu;
		_attackFrom = null;
		_attackTo = null;
		_assignTarget = null;
		_assignCandidates.Clear();
		Refresh();
	}

	/// <summary>
	/// The single redraw entry point, called after every state change. Visibility is set first, so
	/// only the root for the current phase shows. Then the phase renderer fills it, the province
	/// map is recoloured with the selection highlighted, and the music is matched to the phase.
	/// </summary>
	private void Refresh()
	{
		bool playing = _phase == GamePhase.Playing;
		if (_mapRoot != null)
			_mapRoot.Visible = playing;
		if (_provinceMap != null)
			_provinceMap.Visible = playing;
		if (_titleRoot != null)
			_titleRoot.Visible = _phase == GamePhase.Title;

		bool showVictory = _phase == GamePhase.GameOver && _playerWon;
		bool showDefeat = _phase == GamePhase.GameOver && !_playerWon;
		if (_victoryRoot != null)
			_victoryRoot.Visible = showVictory;
		if (_defeatRoot != null)
			_defeatRoot.Visible = showDefeat;
		_label.Visible = false;
		if (_creditsRoot != null)
			_creditsRoot.Visible = _phase == GamePhase.Credits;

		switch (_phase)
		{
			case GamePhase.Title:
				RenderTitle();
				break;
			case GamePhase.Playing:
				RenderPlaying();
				break;
			case GamePhase.GameOver:
				if (_playerWon)
					RenderVictory();
				else
					RenderDefeat();
				break;
			case GamePhase.Credits:
				// Credits need no redraw here, because _Process moves the text every frame.
				break;
		}

		// Checks _gameManager because Refresh also runs on the title before any game exists.
		if (playing && _gameManager != null && _provinceMap != null)
			ProvinceMapBridge.UpdateColors(_provinceMap, _gameManager, _selectedTerritory?.Name);

		UpdateBgm();
	}

	/// <summary>
	/// The load hint is re-checked on every visit to the title, so it appears once a save has been
	/// written.
	/// </summary>
	private void RenderTitle()
	{
		if (_titleSaveHint != null)
			_titleSaveHint.Visible = SaveSystem.SaveExists();
	}

	/// <summary>
	/// Rebuilds every play-screen text from the model. The exported alpha values are clamped to
	/// 0..1 and reapplied on each call, so changes to them show on the next refresh.
	/// </summary>
	private void RenderPlaying()
	{
		if (_mapRoot == null)
			return;

		if (_playBgOverlay != null)
			_playBgOverlay.Color = new Color(0f, 0f, 0f, Mathf.Clamp(PlayBgOverlayAlpha, 0f, 1f));
		Color backing = PanelBacking();
		foreach (ColorRect rect in _panelBackings)
		{
			if (rect != null)
				rect.Color = backing;
		}

		int round = _gameManager.TurnNumber + 1;
		Faction shu = _gameManager.GetFaction(Player);
		// With no Player faction the balance counts as 0, so the warning stays hidden.
		int foodBalance = shu != null ? _gameManager.FoodBalance(shu) : 0;
		_roundLabel.Text = $"ラウンド {round}    プレイヤー勢力: {Player}";
		_foodWarnLabel.Text = foodBalance < 0 ? "※兵糧不足！農業を開発するか兵を減らせ" : "";

		foreach (KeyValuePair<string, Label> entry in _factionStats)
		{
			Faction faction = _gameManager.GetFaction(entry.Key);
			if (faction == null)
			{
				entry.Value.Text = "";
			}
			else
			{
				int balance = _gameManager.FoodBalance(faction);
				entry.Value.Text = $"{faction.Name}\u3000資金 {faction.Gold}\u3000食料 {faction.Food} (収支 {balance:+#;-#;0})";
			}
		}

		// The territory panels stay hidden after BuildMapUi, but their colour and text are still
		// kept current. A territory with no panel position is skipped.
		foreach (Territory territory in _gameManager.Territories)
		{
			if (_territoryViews.TryGetValue(territory.Name, out TerritoryView view))
			{
				view.Bg.Color = FactionColor(territory.Owner);
				string governor = territory.Governor != null
					? $"太守 {territory.Governor.Name}(戦{territory.Governor.CombatBonus}/政{territory.Governor.Politics})"
					: "太守 なし";
				view.Text.Text = $"{territory.Name} [{territory.Owner}]\u3000地形:{territory.TerrainName}\n" + $"農{territory.Agriculture} 商{territory.Commerce}\u3000兵{territory.Troops}\n{governor}";
			}
		}

		var menu = new StringBuilder();
		AppendMenu(menu);
		_commandLabel.Text = menu.ToString().Replace("\r", "");
		// While an end is pending, the result text replaces the menu, matching the key lock in
		// HandlePlayingInput.
		if (_endPending)
		{
			_commandLabel.Text = _playerWon
				? "【天下統一】\n\n  乱世を平定し、天下を統一した！\n\n  [Enter] で結果へ"
				: "【敗北】\n\n  蜀は最後の領地を失った……\n\n  [Enter] で結果へ";
		}

		_detailLabel.Text = BuildSelectedDetail();
		UpdateGovernorPortrait();

		// メッセージは直近 8 行だけ出す
		var log = new StringBuilder();
		log.AppendLine("【メッセージ】");
		// With more than 8 messages the loop starts at Count-8: with 11 messages it prints indices
		// 3 to 10.
		for (int i = _messages.Count > 8 ? _messages.Count - 8 : 0; i < _messages.Count; i++)
			log.AppendLine(_messages[i]);
		// AppendLine writes Environment.NewLine, which is \r\n on Windows. Stripping \r leaves
		// plain \n line breaks for the Label.
		_messageLabel.Text = log.ToString().Replace("\r", "");
	}

	/// <summary>
	/// Describes _selectedTerritory for the middle column whoever owns it, or shows a click hint
	/// when nothing is selected.
	/// </summary>
	private string BuildSelectedDetail()
	{
		var sb = new StringBuilder();
		sb.AppendLine("【選択中の領地】");
		sb.AppendLine("");
		Territory territory = _selectedTerritory;
		if (territory == null)
		{
			sb.AppendLine(" 領地をクリックして選択");
			return sb.ToString().Replace("\r", "");
		}

		string governor = territory.Governor != null
			? $"{territory.Governor.Name}(戦{territory.Governor.CombatBonus}/政{territory.Governor.Politics})"
			: "なし";
		sb.AppendLine($" {territory.Name}\u3000［{territory.Owner}］");
		sb.AppendLine($" 地形 : {territory.TerrainName}");
		sb.AppendLine($" 農業 : {territory.Agriculture}");
		sb.AppendLine($" 商業 : {territory.Commerce}");
		sb.AppendLine($" 兵   : {territory.Troops}");
		sb.AppendLine($" 太守 : {governor}");
		return sb.ToString().Replace("\r", "");
	}

	/// <summary>
	/// Shows the selected territory's governor portrait. It hides the rect when there is no
	/// governor or no image for that name.
	/// </summary>
	private void UpdateGovernorPortrait()
	{
		if (_govPortrait == null)
			return;
		General governor = _selectedTerritory?.Governor;
		Texture2D texture = governor != null ? GetGeneralPortrait(governor.Name) : null;
		_govPortrait.Texture = texture;
		_govPortrait.Visible = texture != null;
	}

	/// <summary>
	/// Builds the hidden title screen in design coordinates through S and ScaleXy. The plain base
	/// rect is added before the image, so a missing or failed background still leaves a solid
	/// colour.
	/// </summary>
	private void BuildTitleUi(CanvasLayer canvas)
	{
		// Each Build*Ui method re-reads the viewport size before calling S, so its layout does not
		// depend on which builder ran before it.
		_vp = GetViewportRect().Size;
		if (_vp.X < 1f || _vp.Y < 1f)
			_vp = new Vector2(DesignWidth, DesignHeight);

		_titleRoot = new Control();
		_titleRoot.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_titleRoot.MouseFilter = Control.MouseFilterEnum.Ignore;
		_titleRoot.Visible = false;
		canvas.AddChild(_titleRoot);

		var background = new TextureRect();
		background.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		background.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
		background.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
		background.MouseFilter = Control.MouseFilterEnum.Ignore;
		background.ClipContents = true;
		if (ResourceLoader.Exists(TitleBgPath))
		{
			var texture = GD.Load<Texture2D>(TitleBgPath);
			if (texture != null)
				background.Texture = texture;
			else
				GD.Print("[タイトル] 背景画像の読み込みに失敗(単色で続行): " + TitleBgPath);
		}
		else
		{
			GD.Print("[タイトル] 背景画像が見つかりません(単色で続行): " + TitleBgPath);
		}

		// 画像が無いときの下地
		var baseRect = new ColorRect();
		baseRect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		baseRect.Color = new Color(0.9f, 0.87f, 0.79f, 1f);
		baseRect.MouseFilter = Control.MouseFilterEnum.Ignore;
		_titleRoot.AddChild(baseRect);
		_titleRoot.AddChild(background);

		var title = new Label();
		title.Position = S(0f, 120f);
		title.Size = S(DesignWidth, 200f);
		title.HorizontalAlignment = HorizontalAlignment.Center;
		title.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(120f * ScaleXy));
		title.AddThemeColorOverride("font_color", new Color(0.13f, 0.11f, 0.09f, 1f));
		title.AddThemeColorOverride("font_outline_color", new Color(0.97f, 0.95f, 0.88f, 0.85f));
		title.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(10f * ScaleXy));
		title.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.35f));
		title.AddThemeConstantOverride("shadow_offset_x", Mathf.RoundToInt(4f * ScaleXy));
		title.AddThemeConstantOverride("shadow_offset_y", Mathf.RoundToInt(6f * ScaleXy));
		title.MouseFilter = Control.MouseFilterEnum.Ignore;
		title.Text = "三 国 志 ミ ニ";
		_titleRoot.AddChild(title);

		var subtitle = new Label();
		subtitle.Position = S(0f, 300f);
		subtitle.Size = S(DesignWidth, 60f);
		subtitle.HorizontalAlignment = HorizontalAlignment.Center;
		subtitle.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(34f * ScaleXy));
		subtitle.AddThemeColorOverride("font_color", new Color(0.2f, 0.17f, 0.14f, 1f));
		subtitle.AddThemeColorOverride("font_outline_color", new Color(0.97f, 0.95f, 0.88f, 0.8f));
		subtitle.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(5f * ScaleXy));
		subtitle.MouseFilter = Control.MouseFilterEnum.Ignore;
		subtitle.Text = "― 蜀を率い、乱世を平定し天下を統一せよ ―";
		_titleRoot.AddChild(subtitle);

		// Design y of the dark strip behind the prompts; the start prompt and the save hint are
		// placed relative to it.
		float bandY = 800f;
		var band = new ColorRect();
		band.Position = S(0f, bandY);
		band.Size = S(DesignWidth, 170f);
		band.Color = new Color(0f, 0f, 0f, 0.32f);
		band.MouseFilter = Control.MouseFilterEnum.Ignore;
		_titleRoot.AddChild(band);

		_titlePrompt = new Label();
		_titlePrompt.Position = S(0f, bandY + 30f);
		_titlePrompt.Size = S(DesignWidth, 60f);
		_titlePrompt.HorizontalAlignment = HorizontalAlignment.Center;
		_titlePrompt.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(42f * ScaleXy));
		_titlePrompt.AddThemeColorOverride("font_color", new Color(0.98f, 0.96f, 0.9f, 1f));
		_titlePrompt.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.6f));
		_titlePrompt.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(5f * ScaleXy));
		_titlePrompt.MouseFilter = Control.MouseFilterEnum.Ignore;
		_titlePrompt.Text = "[Enter] / [Space] で開始";
		_titleRoot.AddChild(_titlePrompt);

		_titleSaveHint = new Label();
		_titleSaveHint.Position = S(0f, bandY + 100f);
		_titleSaveHint.Size = S(DesignWidth, 50f);
		_titleSaveHint.HorizontalAlignment = HorizontalAlignment.Center;
		_titleSaveHint.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(30f * ScaleXy));
		_titleSaveHint.AddThemeColorOverride("font_color", new Color(0.92f, 0.9f, 0.84f, 1f));
		_titleSaveHint.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.6f));
		_titleSaveHint.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(4f * ScaleXy));
		_titleSaveHint.MouseFilter = Control.MouseFilterEnum.Ignore;
		_titleSaveHint.Text = "[L] 続きから（セーブをロード）";
		_titleSaveHint.Visible = false;
		_titleRoot.AddChild(_titleSaveHint);

		// 開始の案内を点滅させる（無限ループ）
		Tween blink = CreateTween();
		blink.SetLoops(0);
		// One cycle is 0.9 s down to 25% alpha, then 0.9 s back up.
		blink.TweenProperty(_titlePrompt, "modulate:a", 0.25f, 0.9f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		blink.TweenProperty(_titlePrompt, "modulate:a", 1f, 0.9f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
	}

	/// <summary>
	/// Uses the same layer order as the title: solid base, cover-stretched image, title, a stats
	/// band holding _victoryStats, then a prompt band. Only _victoryStats changes later, in
	/// RenderVictory.
	/// </summary>
	private void BuildVictoryUi(CanvasLayer canvas)
	{
		_vp = GetViewportRect().Size;
		if (_vp.X < 1f || _vp.Y < 1f)
			_vp = new Vector2(DesignWidth, DesignHeight);

		_victoryRoot = new Control();
		_victoryRoot.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_victoryRoot.MouseFilter = Control.MouseFilterEnum.Ignore;
		_victoryRoot.Visible = false;
		canvas.AddChild(_victoryRoot);

		var background = new TextureRect();
		background.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		background.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
		background.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
		background.MouseFilter = Control.MouseFilterEnum.Ignore;
		background.ClipContents = true;
		if (ResourceLoader.Exists(EndBgPath))
		{
			var texture = GD.Load<Texture2D>(EndBgPath);
			if (texture != null)
				background.Texture = texture;
			else
				GD.Print("[勝利] 背景画像の読み込みに失敗(単色で続行): " + EndBgPath);
		}
		else
		{
			GD.Print("[勝利] 背景画像が見つかりません(単色で続行): " + EndBgPath);
		}

		var baseRect = new ColorRect();
		baseRect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		baseRect.Color = new Color(0.9f, 0.84f, 0.7f, 1f);
		baseRect.MouseFilter = Control.MouseFilterEnum.Ignore;
		_victoryRoot.AddChild(baseRect);
		_victoryRoot.AddChild(background);

		var title = new Label();
		title.Position = S(0f, 44f);
		title.Size = S(DesignWidth, 220f);
		title.HorizontalAlignment = HorizontalAlignment.Center;
		title.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(120f * ScaleXy));
		title.AddThemeColorOverride("font_color", new Color(0.13f, 0.11f, 0.09f, 1f));
		title.AddThemeColorOverride("font_outline_color", new Color(0.98f, 0.95f, 0.86f, 0.88f));
		title.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(11f * ScaleXy));
		title.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.38f));
		title.AddThemeConstantOverride("shadow_offset_x", Mathf.RoundToInt(4f * ScaleXy));
		title.AddThemeConstantOverride("shadow_offset_y", Mathf.RoundToInt(6f * ScaleXy));
		title.MouseFilter = Control.MouseFilterEnum.Ignore;
		title.Text = "天 下 統 一";
		_victoryRoot.AddChild(title);

		float statsY = 600f;
		var statsBand = new ColorRect();
		statsBand.Position = S(0f, statsY - 18f);
		statsBand.Size = S(DesignWidth, 150f);
		statsBand.Color = new Color(0f, 0f, 0f, 0.26f);
		statsBand.MouseFilter = Control.MouseFilterEnum.Ignore;
		_victoryRoot.AddChild(statsBand);

		_victoryStats = new Label();
		_victoryStats.Position = S(0f, statsY);
		_victoryStats.Size = S(DesignWidth, 130f);
		_victoryStats.HorizontalAlignment = HorizontalAlignment.Center;
		_victoryStats.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(38f * ScaleXy));
		_victoryStats.AddThemeColorOverride("font_color", new Color(0.98f, 0.96f, 0.9f, 1f));
		_victoryStats.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.65f));
		_victoryStats.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(5f * ScaleXy));
		_victoryStats.AddThemeConstantOverride("line_spacing", Mathf.RoundToInt(12f * ScaleXy));
		_victoryStats.MouseFilter = Control.MouseFilterEnum.Ignore;
		_victoryRoot.AddChild(_victoryStats);

		float promptY = 880f;
		var promptBand = new ColorRect();
		promptBand.Position = S(0f, promptY);
		promptBand.Size = S(DesignWidth, 110f);
		promptBand.Color = new Color(0f, 0f, 0f, 0.34f);
		promptBand.MouseFilter = Control.MouseFilterEnum.Ignore;
		_victoryRoot.AddChild(promptBand);

		_victoryPrompt = new Label();
		_victoryPrompt.Position = S(0f, promptY + 26f);
		_victoryPrompt.Size = S(DesignWidth, 60f);
		_victoryPrompt.HorizontalAlignment = HorizontalAlignment.Center;
		_victoryPrompt.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(40f * ScaleXy));
		_victoryPrompt.AddThemeColorOverride("font_color", new Color(0.98f, 0.96f, 0.9f, 1f));
		_victoryPrompt.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.6f));
		_victoryPrompt.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(5f * ScaleXy));
		_victoryPrompt.MouseFilter = Control.MouseFilterEnum.Ignore;
		_victoryPrompt.Text = "[Enter] エンドロール\u3000/\u3000[Esc] 終了";
		_victoryRoot.AddChild(_victoryPrompt);
	}

	/// <summary>
	/// Shows the round recorded when the end was detected. Does nothing if BuildVictoryUi has not
	/// created the label.
	/// </summary>
	private void RenderVictory()
	{
		if (_victoryStats == null)
			return;
		_victoryStats.Text = $"統一まで {_finalRound} ラウンド\n" + "乱世を平定し、天下を統一した";
	}

	/// <summary>
	/// Same structure as BuildVictoryUi with a darker base colour and its own image; RenderDefeat
	/// fills _defeatStats.
	/// </summary>
	private void BuildDefeatUi(CanvasLayer canvas)
	{
		_vp = GetViewportRect().Size;
		if (_vp.X < 1f || _vp.Y < 1f)
			_vp = new Vector2(DesignWidth, DesignHeight);

		_defeatRoot = new Control();
		_defeatRoot.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_defeatRoot.MouseFilter = Control.MouseFilterEnum.Ignore;
		_defeatRoot.Visible = false;
		canvas.AddChild(_defeatRoot);

		var background = new TextureRect();
		background.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		background.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
		background.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
		background.MouseFilter = Control.MouseFilterEnum.Ignore;
		background.ClipContents = true;
		if (ResourceLoader.Exists(DefeatBgPath))
		{
			var texture = GD.Load<Texture2D>(DefeatBgPath);
			if (texture != null)
				background.Texture = texture;
			else
				GD.Print("[敗北] 背景画像の読み込みに失敗(単色で続行): " + DefeatBgPath);
		}
		else
		{
			GD.Print("[敗北] 背景画像が見つかりません(単色で続行): " + DefeatBgPath);
		}

		var baseRect = new ColorRect();
		baseRect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		baseRect.Color = new Color(0.13f, 0.12f, 0.15f, 1f);
		baseRect.MouseFilter = Control.MouseFilterEnum.Ignore;
		_defeatRoot.AddChild(baseRect);
		_defeatRoot.AddChild(background);

		var title = new Label();
		title.Position = S(0f, 44f);
		title.Size = S(DesignWidth, 220f);
		title.HorizontalAlignment = HorizontalAlignment.Center;
		title.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(120f * ScaleXy));
		title.AddThemeColorOverride("font_color", new Color(0.13f, 0.11f, 0.09f, 1f));
		title.AddThemeColorOverride("font_outline_color", new Color(0.98f, 0.95f, 0.86f, 0.88f));
		title.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(11f * ScaleXy));
		title.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.38f));
		title.AddThemeConstantOverride("shadow_offset_x", Mathf.RoundToInt(4f * ScaleXy));
		title.AddThemeConstantOverride("shadow_offset_y", Mathf.RoundToInt(6f * ScaleXy));
		title.MouseFilter = Control.MouseFilterEnum.Ignore;
		title.Text = "敗 北";
		_defeatRoot.AddChild(title);

		float statsY = 600f;
		var statsBand = new ColorRect();
		statsBand.Position = S(0f, statsY - 18f);
		statsBand.Size = S(DesignWidth, 150f);
		statsBand.Color = new Color(0f, 0f, 0f, 0.26f);
		statsBand.MouseFilter = Control.MouseFilterEnum.Ignore;
		_defeatRoot.AddChild(statsBand);

		_defeatStats = new Label();
		_defeatStats.Position = S(0f, statsY);
		_defeatStats.Size = S(DesignWidth, 130f);
		_defeatStats.HorizontalAlignment = HorizontalAlignment.Center;
		_defeatStats.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(38f * ScaleXy));
		_defeatStats.AddThemeColorOverride("font_color", new Color(0.98f, 0.96f, 0.9f, 1f));
		_defeatStats.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.65f));
		_defeatStats.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(5f * ScaleXy));
		_defeatStats.AddThemeConstantOverride("line_spacing", Mathf.RoundToInt(12f * ScaleXy));
		_defeatStats.MouseFilter = Control.MouseFilterEnum.Ignore;
		_defeatRoot.AddChild(_defeatStats);

		float promptY = 880f;
		var promptBand = new ColorRect();
		promptBand.Position = S(0f, promptY);
		promptBand.Size = S(DesignWidth, 110f);
		promptBand.Color = new Color(0f, 0f, 0f, 0.34f);
		promptBand.MouseFilter = Control.MouseFilterEnum.Ignore;
		_defeatRoot.AddChild(promptBand);

		_defeatPrompt = new Label();
		_defeatPrompt.Position = S(0f, promptY + 26f);
		_defeatPrompt.Size = S(DesignWidth, 60f);
		_defeatPrompt.HorizontalAlignment = HorizontalAlignment.Center;
		_defeatPrompt.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(40f * ScaleXy));
		_defeatPrompt.AddThemeColorOverride("font_color", new Color(0.98f, 0.96f, 0.9f, 1f));
		_defeatPrompt.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.6f));
		_defeatPrompt.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(5f * ScaleXy));
		_defeatPrompt.MouseFilter = Control.MouseFilterEnum.Ignore;
		_defeatPrompt.Text = "[Enter] もう一度遊ぶ\u3000\u3000[Esc] 終了";
		_defeatRoot.AddChild(_defeatPrompt);
	}

	private void RenderDefeat()
	{
		if (_defeatStats == null)
			return;
		_defeatStats.Text = "志半ばに、乱世へ消える\n" + $"{_finalRound} ラウンドで敗北";
	}

	/// <summary>
	/// Full-screen black rect whose alpha is driven through Modulate, which StartEndTransition
	/// tweens between 0 and 1. It ignores the mouse, so it does not take clicks while visible.
	/// </summary>
	private void BuildFadeOverlay(CanvasLayer canvas)
	{
		_fadeOverlay = new ColorRect();
		_fadeOverlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_fadeOverlay.Color = new Color(0f, 0f, 0f, 1f);
		_fadeOverlay.MouseFilter = Control.MouseFilterEnum.Ignore;
		_fadeOverlay.Modulate = new Color(1f, 1f, 1f, 0f);
		_fadeOverlay.Visible = false;
		canvas.AddChild(_fadeOverlay);
	}

	/// <summary>
	/// Clips its children, so the scrolling text is cut at the screen edges. The label starts with
	/// its top at the bottom of the screen, and FitContent makes it grow to fit its BBCode.
	/// </summary>
	private void BuildCreditsUi(CanvasLayer canvas)
	{
		_vp = GetViewportRect().Size;
		if (_vp.X < 1f || _vp.Y < 1f)
			_vp = new Vector2(DesignWidth, DesignHeight);

		_creditsRoot = new Control();
		_creditsRoot.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_creditsRoot.MouseFilter = Control.MouseFilterEnum.Ignore;
		_creditsRoot.ClipContents = true;
		_creditsRoot.Visible = false;
		canvas.AddChild(_creditsRoot);

		var background = new TextureRect();
		background.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		background.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
		background.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
		background.MouseFilter = Control.MouseFilterEnum.Ignore;
		background.ClipContents = true;
		if (ResourceLoader.Exists(EndBgPath))
		{
			var texture = GD.Load<Texture2D>(EndBgPath);
			if (texture != null)
				background.Texture = texture;
		}

		var baseRect = new ColorRect();
		baseRect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		baseRect.Color = new Color(0.18f, 0.16f, 0.13f, 1f);
		baseRect.MouseFilter = Control.MouseFilterEnum.Ignore;
		_creditsRoot.AddChild(baseRect);
		_creditsRoot.AddChild(background);

		// 文字を読みやすくする暗幕
		var dim = new ColorRect();
		dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		dim.Color = new Color(0f, 0f, 0f, 0.5f);
		dim.MouseFilter = Control.MouseFilterEnum.Ignore;
		_creditsRoot.AddChild(dim);

		// The title and heading sizes go into the BBCode tags; the body size is the label's theme
		// default.
		int titleSize = Mathf.RoundToInt(64f * ScaleXy);
		int headSize = Mathf.RoundToInt(34f * ScaleXy);
		int bodySize = Mathf.RoundToInt(30f * ScaleXy);

		_creditsText = new RichTextLabel();
		_creditsText.BbcodeEnabled = true;
		_creditsText.FitContent = true;
		_creditsText.ScrollActive = false;
		_creditsText.MouseFilter = Control.MouseFilterEnum.Ignore;
		_creditsText.Size = new Vector2(_vp.X, 100f);
		_creditsText.Position = new Vector2(0f, _vp.Y);
		_creditsText.AddThemeFontSizeOverride("normal_font_size", bodySize);
		_creditsText.AddThemeColorOverride("default_color", new Color(0.98f, 0.96f, 0.9f, 1f));
		_creditsText.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.7f));
		_creditsText.AddThemeConstantOverride("shadow_offset_x", Mathf.RoundToInt(2f * ScaleXy));
		_creditsText.AddThemeConstantOverride("shadow_offset_y", Mathf.RoundToInt(2f * ScaleXy));
		_creditsText.AddThemeConstantOverride("line_separation", Mathf.RoundToInt(10f * ScaleXy));
		_creditsText.Text = BuildCreditsBbcode(titleSize, headSize);
		_creditsRoot.AddChild(_creditsText);
	}

	/// <summary>
	/// Builds centred BBCode: a large title, then sections. Each section is a coloured heading in
	/// headSize, one line per entry, then two blank lines.
	/// </summary>
	private string BuildCreditsBbcode(int titleSize, int headSize)
	{
		var sb = new StringBuilder();
		// Local helper that appends to the shared sb.
		void Section(string heading, params string[] names)
		{
			sb.Append($"[color=#f2e4b6][font_size={headSize}]{heading}[/font_size][/color]\n");
			foreach (string name in names)
				sb.Append(name).Append('\n');
			sb.Append("\n\n");
		}

		sb.Append("[center]");

		sb.Append($"[font_size={titleSize}]三国志ミニ[/font_size]\n\n\n");

		Section("― 制作 ―", "raldelia");
		Section("― 開発協力 ―", "Claude Code");
		Section("― イラスト・背景 ―", "Niji Journey");
		Section("― 音楽 ―", "tunesmith「dream」（CC0）", "happy_end ／ Mark Ellis（CC0）", "GAME OVER THEME ／ Dan Foster（CC0）");
		Section("― 効果音 ―", "効果音ラボ");
		Section("― 使用素材・ツール ―", "地図データ: Natural Earth (Public Domain)", "Province Map Builder (Tom Reyes)", "Godot Engine");
		Section("― 完 ―", "ご清覧ありがとうございました");

		sb.Append("[/center]");
		return sb.ToString();
	}

	/// <summary>
	/// Measures the text height now. If the label reports under 1 pixel of content, it falls back
	/// to 1300 design pixels times ScaleXy. The scroll restarts from the bottom edge of the screen
	/// every time.
	/// </summary>
	private void StartCredits()
	{
		_phase = GamePhase.Credits;
		_creditsContentHeight = _creditsText != null ? _creditsText.GetContentHeight() : 0f;
		if (_creditsContentHeight < 1f)
			_creditsContentHeight = 1300f * ScaleXy;
		_creditsScrollY = _vp.Y;
		if (_creditsText != null)
			_creditsText.Position = new Vector2(0f, (float)_creditsScrollY);
		Refresh();
	}

	/// <summary>
	/// Only switches the phase. The finished game's GameManager and log remain until the next
	/// StartNewGame or LoadGame replaces them.
	/// </summary>
	private void GoToTitle()
	{
		_phase = GamePhase.Title;
		Refresh();
	}

	/// <summary>
	/// Builds the play screen under _mapRoot in drawing order: solid base, background image,
	/// darkening rect (_Ready inserts the province map after it), top info panel, hidden territory
	/// panels, bottom command/detail/message panel, and finally the critical-hit portrait, text and
	/// sound on top.
	/// </summary>
	private void BuildMapUi(CanvasLayer canvas)
	{
		_vp = GetViewportRect().Size;
		if (_vp.X < 1f || _vp.Y < 1f)
			_vp = new Vector2(DesignWidth, DesignHeight);

		_mapRoot = new Control();
		_mapRoot.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_mapRoot.Visible = false;
		_mapRoot.MouseFilter = Control.MouseFilterEnum.Ignore;
		canvas.AddChild(_mapRoot);

		AddRect(_mapRoot, new Vector2(0f, 0f), _vp, new Color(0.13f, 0.15f, 0.18f, 1f));

		var background = new TextureRect();
		background.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		background.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
		background.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
		background.MouseFilter = Control.MouseFilterEnum.Ignore;
		background.ClipContents = true;
		if (ResourceLoader.Exists(PlayBgPath))
		{
			var texture = GD.Load<Texture2D>(PlayBgPath);
			if (texture != null)
				background.Texture = texture;
			else
				GD.Print("[対戦背景] 画像の読み込みに失敗(下地のみで続行): " + PlayBgPath);
		}
		else
		{
			GD.Print("[対戦背景] 画像が見つかりません(下地のみで続行): " + PlayBgPath);
		}
		_mapRoot.AddChild(background);
		// Kept in a field so _Ready can find its child index and RenderPlaying can update its
		// alpha.
		_playBgOverlay = AddRect(_mapRoot, new Vector2(0f, 0f), _vp, new Color(0f, 0f, 0f, Mathf.Clamp(PlayBgOverlayAlpha, 0f, 1f)));

		// ---- 上部パネル（ラウンド・勢力情報） ----
		float topHeight = 168f * ScaleXy;
		// The backings are collected so RenderPlaying can reapply PanelBackingAlpha to all of
		// them.
		_panelBackings.Add(AddRect(_mapRoot, new Vector2(0f, 0f), new Vector2(_vp.X, topHeight), PanelBacking()));
		_roundLabel = AddLabel(_mapRoot, S(24f, 14f), 32, Colors.White);
		_foodWarnLabel = AddLabel(_mapRoot, S(760f, 18f), 26, new Color(1f, 0.6f, 0.5f, 1f));

		string[] factions = { "蜀", "魏", "呉" };
		for (int i = 0; i < factions.Length; i++)
		{
			// The labels sit 490 design pixels apart, at x = 24, 514 and 1004 for 蜀, 魏 and 呉. Each
			// is keyed by the faction name RenderPlaying looks up in GameManager.
			Label stats = AddLabel(_mapRoot, S(24 + i * 490, 64f), 26, FactionColor(factions[i]));
			_factionStats[factions[i]] = stats;
		}

		AddLabel(_mapRoot, S(30f, 128f), 22, new Color(0.85f, 0.88f, 0.94f, 1f)).Text = "【地図】 地図の色 = 所有勢力";
		AddLabel(_mapRoot, S(470f, 128f), 22, FactionColor("魏")).Text = "■ 魏";
		AddLabel(_mapRoot, S(590f, 128f), 22, FactionColor("蜀")).Text = "■ 蜀";
		AddLabel(_mapRoot, S(710f, 128f), 22, FactionColor("呉")).Text = "■ 呉";

		// ---- 領地パネル（非表示。内容は RenderPlaying で更新） ----
		foreach (KeyValuePair<string, Vector2> entry in TerritoryPositions)
		{
			var view = new TerritoryView();
			// FactionColor returns its grey fallback for a name it does not list; here that grey
			// is the colour until the first render.
			view.Bg = AddRect(_mapRoot, S(entry.Value.X, entry.Value.Y), S(PanelSize.X, PanelSize.Y), FactionColor("中立"));

			var border = new ReferenceRect();
			border.Position = Vector2.Zero;
			// The border is a child of the rect and copies its already-scaled size.
			border.Size = view.Bg.Size;
			border.BorderColor = new Color(0f, 0f, 0f, 0.5f);
			border.BorderWidth = 2f;
			border.EditorOnly = false;
			view.Bg.AddChild(border);

			view.Text = AddLabel(view.Bg, S(14f, 10f), 27, Colors.White);
			view.Text.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.85f));
			view.Text.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(5f * ScaleXy));
			view.Text.AddThemeConstantOverride("line_spacing", Mathf.RoundToInt(7f * ScaleXy));
			view.Bg.Visible = false;
			_territoryViews[entry.Key] = view;
		}

		// ---- 下部パネル（コマンド／選択中の領地／メッセージ） ----
		float bottomTop = 540f * ScaleXy;
		// The bottom panel starts at 540 design pixels and reaches the bottom of the viewport.
		_panelBackings.Add(AddRect(_mapRoot, new Vector2(0f, bottomTop), new Vector2(_vp.X, _vp.Y - bottomTop), PanelBacking()));
		// Two thin dividers at design x 572 and 906, with a faint fill between them, mark off the
		// middle detail column.
		AddRect(_mapRoot, S(572f, 552f), S(2f, 476f), new Color(1f, 1f, 1f, 0.14f));
		AddRect(_mapRoot, S(906f, 552f), S(2f, 476f), new Color(1f, 1f, 1f, 0.14f));
		AddRect(_mapRoot, S(582f, 552f), S(322f, 476f), new Color(1f, 1f, 1f, 0.04f));

		_commandLabel = AddLabel(_mapRoot, S(24f, 556f), 23, new Color(0.93f, 0.95f, 1f, 1f));
		_commandLabel.AddThemeConstantOverride("line_spacing", Mathf.RoundToInt(6f * ScaleXy));

		_detailLabel = AddLabel(_mapRoot, S(596f, 556f), 23, new Color(0.96f, 0.97f, 1f, 1f));
		_detailLabel.Size = S(300f, 470f);
		_detailLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_detailLabel.AddThemeConstantOverride("line_spacing", Mathf.RoundToInt(8f * ScaleXy));

		_govPortrait = new TextureRect();
		_govPortrait.Position = S(598f, 880f);
		_govPortrait.Size = S(294f, 142f);
		_govPortrait.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
		_govPortrait.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
		_govPortrait.MouseFilter = Control.MouseFilterEnum.Ignore;
		_govPortrait.Visible = false;
		_mapRoot.AddChild(_govPortrait);

		_messageLabel = AddLabel(_mapRoot, S(926f, 556f), 22, new Color(0.82f, 0.86f, 0.92f, 1f));
		_messageLabel.Size = S(550f, 470f);
		_messageLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_messageLabel.AddThemeConstantOverride("line_spacing", Mathf.RoundToInt(5f * ScaleXy));

		// ---- 会心演出 ----
		_critPortrait = new TextureRect();
		_critPortrait.Size = S(380f, 440f);
		_critPortrait.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
		_critPortrait.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
		_critPortrait.MouseFilter = Control.MouseFilterEnum.Ignore;
		_critPortrait.Visible = false;
		// The pivot sits at the centre, so the 0.82-to-1 scale in PlayCritAnimation grows from the
		// middle.
		_critPortrait.PivotOffset = _critPortrait.Size / 2f;
		_mapRoot.AddChild(_critPortrait);

		_critLabel = new Label();
		_critLabel.Position = S(450f, 210f);
		_critLabel.Size = S(600f, 200f);
		_critLabel.HorizontalAlignment = HorizontalAlignment.Center;
		_critLabel.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(56f * ScaleXy));
		_critLabel.AddThemeColorOverride("font_color", new Color(1f, 0.86f, 0.25f, 1f));
		_critLabel.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
		_critLabel.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(9f * ScaleXy));
		_critLabel.AddThemeConstantOverride("line_spacing", Mathf.RoundToInt(6f * ScaleXy));
		_critLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
		_critLabel.Visible = false;
		_mapRoot.AddChild(_critLabel);

		_critAudio = new AudioStreamPlayer();
		_critAudio.Bus = "Master";
		_critAudio.VolumeDb = -4f;
		// A missing or unreadable sound leaves Stream null. PlayCritSound checks for that, so the
		// animation still runs without sound.
		if (ResourceLoader.Exists("res://assets/sfx/crit.mp3"))
		{
			var stream = ResourceLoader.Load<AudioStream>("res://assets/sfx/crit.mp3", null, ResourceLoader.CacheMode.Reuse);
			if (stream != null)
				_critAudio.Stream = stream;
			else
				GD.Print("[会心] 効果音の読み込みに失敗(無音で続行): res://assets/sfx/crit.mp3");
		}
		else
		{
			GD.Print("[会心] 効果音が見つかりません(無音で続行): res://assets/sfx/crit.mp3");
		}
		_mapRoot.AddChild(_critAudio);
	}

	/// <summary>
	/// Called through GameManager.OnCritical. It kills a running animation first, so only one plays
	/// at a time. Timeline: a 0.4 s slide in from the right with scale 0.82 to 1 (or a plain 0.4 s
	/// wait without a portrait), the label fading in over 0.28 s alongside, the sound, a 0.45 s
	/// hold, then a slide out to the left and a fade.
	/// </summary>
	private void PlayCritAnimation(General general, string effect)
	{
		if (_critPortrait == null || _critLabel == null || general == null)
			return;
		if (_critTween != null && _critTween.IsValid())
			_critTween.Kill();

		// This flag pauses the end countdown in _Process until Finished clears it, so a decisive
		// critical hit is shown before the result screen.
		_critPlaying = true;
		_critLabel.Text = general.Name + " 会心！\n" + effect;
		_critLabel.Modulate = new Color(1f, 1f, 1f, 0f);
		_critLabel.Visible = true;

		Texture2D portrait = GetGeneralPortrait(general.Name);
		_critPortrait.Texture = portrait;
		_critPortrait.Modulate = Colors.White;
		_critPortrait.PivotOffset = _critPortrait.Size / 2f;

		// 右端から中央へ滑り込み、左へ抜ける
		float y = 150f * ScaleXy;
		float startX = _vp.X;
		// At width 1500 with a 380-pixel portrait, start x is 1500 (just off the right edge),
		// centre x is 560 and end x is -380 (just off the left edge).
		float centerX = (_vp.X - _critPortrait.Size.X) / 2f;
		float endX = -_critPortrait.Size.X;
		_critPortrait.Position = new Vector2(startX, y);
		_critPortrait.Scale = new Vector2(0.82f, 0.82f);
		_critPortrait.Visible = portrait != null;

		_critTween = CreateTween();
		if (portrait != null)
		{
			_critTween.TweenProperty(_critPortrait, "position:x", centerX, 0.4f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
			_critTween.Parallel().TweenProperty(_critPortrait, "scale", Vector2.One, 0.4f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
		}
		else
		{
			_critTween.TweenInterval(0.4f);
		}
		_critTween.Parallel().TweenProperty(_critLabel, "modulate:a", 1f, 0.28f);
		_critTween.TweenCallback(Callable.From(PlayCritSound));
		_critTween.TweenInterval(0.45f);
		if (portrait != null)
		{
			_critTween.TweenProperty(_critPortrait, "position:x", endX, 0.45f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
			// The fade starts 0.18 s into the 0.45 s exit and lasts 0.27 s, so it ends together
			// with the slide.
			_critTween.Parallel().TweenProperty(_critPortrait, "modulate:a", 0f, 0.27f).SetDelay(0.18f);
		}
		_critTween.Parallel().TweenProperty(_critLabel, "modulate:a", 0f, 0.315f);
		// Hides both nodes, restores the scale and releases the end countdown.
		_critTween.Finished += () =>
		{
			_critPortrait.Visible = false;
			_critLabel.Visible = false;
			_critPortrait.Scale = Vector2.One;
			_critPlaying = false;
		};
	}

	private void PlayCritSound()
	{
		if (_critAudio != null && _critAudio.Stream != null)
			_critAudio.Play();
	}

	/// <summary>
	/// Creates the title/play music player with the main track, then the end and game-over players.
	/// A missing file only logs a message and leaves that player without a stream, which UpdateBgm
	/// then skips.
	/// </summary>
	private void SetupBgm()
	{
		_bgmPlayer = new AudioStreamPlayer();
		_bgmPlayer.Name = "BgmPlayer";
		_bgmPlayer.Bus = "Master";
		_bgmPlayer.VolumeDb = BgmVolumeDb;
		AddChild(_bgmPlayer);

		if (ResourceLoader.Exists(BgmPath))
		{
			var stream = ResourceLoader.Load<AudioStream>(BgmPath, null, ResourceLoader.CacheMode.Reuse);
			if (stream != null)
			{
				EnableLoop(stream);
				_bgmPlayer.Stream = stream;
			}
			else
			{
				GD.Print("[BGM] 読み込みに失敗(無音で続行): " + BgmPath);
			}
		}
		else
		{
			GD.Print("[BGM] ファイルが見つかりません(無音で続行): " + BgmPath);
		}

		// ループ設定できない形式でも鳴らし続ける
		_bgmPlayer.Finished += () =>
		{
			// Finished only fires when the stream did not loop. This restarts it while the phase
			// still calls for this music.
			if (_bgmPlayer.Stream != null && IsBattleMusicPhase())
				_bgmPlayer.Play();
		};

		SetupEndBgm();
		SetupGameOverBgm();
	}

	/// <summary>
	/// Tries EndBgmPaths in order and keeps the first that exists and loads. A file that exists but
	/// fails to load moves on to the next path.
	/// </summary>
	private void SetupEndBgm()
	{
		_endBgmPlayer = new AudioStreamPlayer();
		_endBgmPlayer.Name = "EndBgmPlayer";
		_endBgmPlayer.Bus = "Master";
		_endBgmPlayer.VolumeDb = EndBgmVolumeDb;
		AddChild(_endBgmPlayer);

		foreach (string path in EndBgmPaths)
		{
			if (!ResourceLoader.Exists(path))
				continue;
			var stream = ResourceLoader.Load<AudioStream>(path, null, ResourceLoader.CacheMode.Reuse);
			if (stream == null)
			{
				GD.Print("[エンド曲] 読み込みに失敗: " + path);
			}
			else
			{
				EnableLoop(stream);
				_endBgmPlayer.Stream = stream;
				break;
			}
		}
		if (_endBgmPlayer.Stream == null)
			GD.Print("[エンド曲] ファイルが見つかりません(無音で続行): res://assets/bgm/happy_end.(ogg|wav)");

		_endBgmPlayer.Finished += () =>
		{
			if (_endBgmPlayer.Stream != null && IsEndMusicPhase())
				_endBgmPlayer.Play();
		};
	}

	/// <summary>
	/// Same pattern as SetupBgm for the defeat track, with its own volume and phase check.
	/// </summary>
	private void SetupGameOverBgm()
	{
		_gameOverBgmPlayer = new AudioStreamPlayer();
		_gameOverBgmPlayer.Name = "GameOverBgmPlayer";
		_gameOverBgmPlayer.Bus = "Master";
		_gameOverBgmPlayer.VolumeDb = GameOverBgmVolumeDb;
		AddChild(_gameOverBgmPlayer);

		if (ResourceLoader.Exists(GameOverBgmPath))
		{
			var stream = ResourceLoader.Load<AudioStream>(GameOverBgmPath, null, ResourceLoader.CacheMode.Reuse);
			if (stream != null)
			{
				EnableLoop(stream);
				_gameOverBgmPlayer.Stream = stream;
			}
			else
			{
				GD.Print("[敗北曲] 読み込みに失敗(無音で続行): " + GameOverBgmPath);
			}
		}
		else
		{
			GD.Print("[敗北曲] ファイルが見つかりません(無音で続行): " + GameOverBgmPath);
		}

		_gameOverBgmPlayer.Finished += () =>
		{
			if (_gameOverBgmPlayer.Stream != null && IsGameOverMusicPhase())
				_gameOverBgmPlayer.Play();
		};
	}

	/// <summary>
	/// Sets the loop flag only for MP3 and Ogg Vorbis streams. Other stream types keep their own
	/// setting and rely on the Finished handlers to restart.
	/// </summary>
	private static void EnableLoop(AudioStream stream)
	{
		if (stream is AudioStreamMP3 mp3)
			mp3.Loop = true;
		else if (stream is AudioStreamOggVorbis ogg)
			ogg.Loop = true;
	}

	/// <summary>
	/// Title and play share one track, so starting a game from the title does not restart it.
	/// </summary>
	private bool IsBattleMusicPhase()
	{
		return _phase == GamePhase.Title || _phase == GamePhase.Playing;
	}

	private bool IsEndMusicPhase()
	{
		return (_phase == GamePhase.GameOver && _playerWon) || _phase == GamePhase.Credits;
	}

	private bool IsGameOverMusicPhase()
	{
		return _phase == GamePhase.GameOver && !_playerWon;
	}

	/// <summary>
	/// Starts each player only when its phase wants it and it is not already playing, and stops it
	/// otherwise, so repeated Refresh calls leave a running track alone. The three predicates never
	/// hold together for one phase, so only one track plays at a time.
	/// </summary>
	private void UpdateBgm()
	{
		if (_bgmPlayer != null && _bgmPlayer.Stream != null)
		{
			bool wanted = IsBattleMusicPhase();
			if (wanted && !_bgmPlayer.Playing)
				_bgmPlayer.Play();
			else if (!wanted && _bgmPlayer.Playing)
				_bgmPlayer.Stop();
		}

		if (_endBgmPlayer != null && _endBgmPlayer.Stream != null)
		{
			bool wanted = IsEndMusicPhase();
			if (wanted && !_endBgmPlayer.Playing)
				_endBgmPlayer.Play();
			else if (!wanted && _endBgmPlayer.Playing)
				_endBgmPlayer.Stop();
		}

		if (_gameOverBgmPlayer != null && _gameOverBgmPlayer.Stream != null)
		{
			bool wanted = IsGameOverMusicPhase();
			if (wanted && !_gameOverBgmPlayer.Playing)
				_gameOverBgmPlayer.Play();
			else if (!wanted && _gameOverBgmPlayer.Playing)
				_gameOverBgmPlayer.Stop();
		}
	}

	/// <summary>
	/// Scales the map so its drawn area (origin 193,90, size 1214x821) fits within 1420 wide and
	/// 360 tall, centred across the viewport just below the top panel. At ScaleXy 1 the scale is
	/// min(1.170, 0.438) = 0.438, so the area becomes about 532x360 and x = (1500-532)/2 ≈ 484. The
	/// node position is then (484, 170) minus the origin times 0.438, about (399, 131).
	/// </summary>
	private void PlaceProvinceMap()
	{
		if (_provinceMap == null)
			return;

		// 地図の描画範囲（原点とサイズ）を上部パネルの下に収める
		var mapOrigin = new Vector2(193f, 90f);
		var mapSize = new Vector2(1214f, 821f);
		float maxHeight = 360f;
		float scale = Mathf.Min(1420f / mapSize.X, maxHeight / mapSize.Y) * ScaleXy;
		Vector2 scaledSize = mapSize * scale;
		float x = (_vp.X - scaledSize.X) * 0.5f;
		float y = 170f * ScaleXy;
		_provinceMap.Scale = new Vector2(scale, scale);
		_provinceMap.Position = new Vector2(x, y) - mapOrigin * scale;
	}

	/// <summary>
	/// Accepts left clicks during play only. The clicked region's data object supplies a name
	/// through get_territory_name, and that name must match a GameManager territory. Any owner can
	/// be selected here; commands check ownership later.
	/// </summary>
	private void OnRegionClicked(GodotObject region, GodotObject layer, long button)
	{
		if (button != (long)MouseButton.Left)
			return;
		if (_phase != GamePhase.Playing || _gameManager == null || region == null)
			return;

		GodotObject data = region.Get("data").AsGodotObject();
		if (data == null)
			return;
		string name = data.Call("get_territory_name").AsString();
		Territory territory = _gameManager.GetTerritory(name);
		if (territory == null)
			return;

		_selectedTerritory = territory;
		GD.Print("[クリック選択] " + territory.Name + " / 所有:" + territory.Owner);
		Refresh();
	}

	/// <summary>
	/// Converts design coordinates to screen pixels with the uniform scale; for example, (24, 556)
	/// at ScaleXy 0.5 becomes (12, 278).
	/// </summary>
	private Vector2 S(float x, float y)
	{
		return new Vector2(x * ScaleXy, y * ScaleXy);
	}

	/// <summary>
	/// Clamping keeps an out-of-range exported value from producing an invalid alpha.
	/// </summary>
	private Color PanelBacking()
	{
		return new Color(0f, 0f, 0f, Mathf.Clamp(PanelBackingAlpha, 0f, 1f));
	}

	/// <summary>
	/// Each rect made here ignores the mouse, so it does not take clicks.
	/// </summary>
	private ColorRect AddRect(Node parent, Vector2 pos, Vector2 size, Color color)
	{
		var rect = new ColorRect();
		rect.Position = pos;
		rect.Size = size;
		rect.Color = color;
		rect.MouseFilter = Control.MouseFilterEnum.Ignore;
		parent.AddChild(rect);
		return rect;
	}

	/// <summary>
	/// The font size is given in design units and scaled; for example, 32 at ScaleXy 1.038 rounds
	/// to 33.
	/// </summary>
	private Label AddLabel(Node parent, Vector2 pos, int fontSize, Color color)
	{
		var label = new Label();
		label.Position = pos;
		label.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(fontSize * ScaleXy));
		label.AddThemeColorOverride("font_color", color);
		label.MouseFilter = Control.MouseFilterEnum.Ignore;
		parent.AddChild(label);
		return label;
	}

	/// <summary>
	/// Writes the command panel for the current _state. The attack and assignment branches read
	/// picks that the handlers store before moving _state to those steps.
	/// </summary>
	private void AppendMenu(StringBuilder sb)
	{
		switch (_state)
		{
			case UiState.MainMenu:
			{
				sb.AppendLine(" 【コマンド】 蜀の手番");
				string target = _selectedTerritory != null
					? _selectedTerritory.Name + "（" + _selectedTerritory.Owner + "）"
					: "未選択（地図をクリック）";
				sb.AppendLine($"   対象: {target}");
				sb.AppendLine("   [1] 農業開発   [2] 商業開発   [3] 徴兵");
				sb.AppendLine("   [4] 攻撃       [5] 手番終了   [6] 武将配属");
				sb.AppendLine("   [S] セーブ");
				return;
			}
			case UiState.SelectAttackFrom:
				sb.AppendLine(" 【攻撃】 出撃元の領地を選べ");
				AppendSelectable(sb);
				sb.AppendLine("   [0] 戻る");
				return;
			case UiState.SelectAttackTo:
				sb.AppendLine($" 【攻撃】 {_attackFrom.Name}(兵:{_attackFrom.Troops}) から攻める先を選べ");
				AppendSelectable(sb);
				sb.AppendLine("   [0] 戻る");
				return;
			case UiState.SelectAttackForce:
			{
				int troops = _attackFrom.Troops;
				sb.AppendLine($" 【攻撃】 {_attackFrom.Name} → {_attackTo.Name}({_attackTo.Owner}) 出撃兵力を選べ");
				// Shows the same integer results HandleAttackForce will use, before its minimum of
				// 1 is applied.
				sb.AppendLine($"   [1] 半数 ({troops / 2})   [2] 主力8割 ({troops * 8 / 10})   [3] 全軍 ({troops})");
				sb.AppendLine("   [0] 戻る");
				return;
			}
			case UiState.SelectAssignGeneral:
				sb.AppendLine($" 【武将配属】 {_assignTarget.Name} の太守にする武将を選べ");
				// The full list of Player generals is printed above the numbered candidates.
				AppendShuGenerals(sb);
				for (int i = 0; i < _assignCandidates.Count; i++)
				{
					General general = _assignCandidates[i];
					Territory assigned = _gameManager.GetAssignedTerritory(general);
					string current = assigned != null ? assigned.Name + "の太守" : "待機";
					sb.AppendLine($"   [{i + 1}] {general.Name}(戦{general.CombatBonus}/政{general.Politics}) 現在:{current}");
				}
				sb.AppendLine("   [8] この領地を太守なしにする");
				sb.AppendLine("   [0] 戻る");
				return;
		}
	}

	private void AppendShuGenerals(StringBuilder sb)
	{
		Faction shu = _gameManager.GetFaction(Player);
		if (shu == null)
			return;

		sb.AppendLine("  〔蜀の武将〕");
		foreach (General general in shu.Generals)
		{
			Territory assigned = _gameManager.GetAssignedTerritory(general);
			string where = assigned == null ? "待機" : assigned.Name ?? "";
			sb.AppendLine($"     {general.Name} 戦{general.CombatBonus}/政{general.Politics} → {where}");
		}
	}

	/// <summary>
	/// Numbers the entries from 1, to match the d-1 index used by the attack handlers.
	/// </summary>
	private void AppendSelectable(StringBuilder sb)
	{
		if (_selectable.Count == 0)
		{
			sb.AppendLine("   (対象なし)");
			return;
		}
		for (int i = 0; i < _selectable.Count; i++)
		{
			Territory territory = _selectable[i];
			sb.AppendLine($"   [{i + 1}] {territory.Name}({territory.Owner}) 兵:{territory.Troops} 地形:{territory.TerrainName}");
		}
	}

	private List<Territory> ShuTerritories()
	{
		var result = new List<Territory>();
		foreach (Territory territory in _gameManager.Territories)
		{
			if (territory.Owner == Player)
				result.Add(territory);
		}
		return result;
	}

	/// <summary>
	/// Every territory not owned by Player, whether enemy-owned or owned by any other name, in
	/// GameManager order.
	/// </summary>
	private List<Territory> EnemyTerritories()
	{
		var result = new List<Territory>();
		foreach (Territory territory in _gameManager.Territories)
		{
			if (territory.Owner != Player)
				result.Add(territory);
		}
		return result;
	}

	/// <summary>
	/// Counts exact owner-string matches; CheckEndAndMaybeFinish calls it with Player.
	/// </summary>
	private int CountOwned(string faction)
	{
		int count = 0;
		foreach (Territory territory in _gameManager.Territories)
		{
			if (territory.Owner == faction)
				count++;
		}
		return count;
	}

	private void AddMessage(string msg)
	{
		_messages.Add(msg);
	}

	/// <summary>
	/// During credits, it scrolls the text every frame. Otherwise only a pending end matters: the
	/// hold counts down by frame time and pauses while a critical-hit animation runs. At 0 the
	/// pending flag is cleared before StartEndTransition, so the transition starts once, and the
	/// visible fade overlay then keeps input locked.
	/// </summary>
	public override void _Process(double delta)
	{
		if (_phase == GamePhase.Credits)
		{
			UpdateCreditsScroll(delta);
			return;
		}
		if (!_endPending)
			return;
		// 会心演出が終わるまで決着の待ち時間を進めない
		if (_critPlaying)
			return;

		_endHold -= delta;
		if (_endHold <= 0d)
		{
			_endPending = false;
			StartEndTransition();
		}
	}

	/// <summary>
	/// Moves the text up 80 design pixels per second and ends once its bottom is 20 scaled pixels
	/// above the top. At scale 1, with 1300 pixels of content starting at y 1040, that takes 2360
	/// pixels, about 29.5 s.
	/// </summary>
	private void UpdateCreditsScroll(double delta)
	{
		if (_creditsText == null)
			return;

		_creditsScrollY -= CreditsScrollSpeed * ScaleXy * delta;
		_creditsText.Position = new Vector2(_creditsText.Position.X, (float)_creditsScrollY);
		// 最後の行が画面上へ抜けたらタイトルへ戻る
		if (_creditsScrollY + _creditsContentHeight < -20f * ScaleXy)
			GoToTitle();
	}
}
