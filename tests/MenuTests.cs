/*
 * Drives the menu's new-game dialog, preference dialog and language panel through clicks, and
 * checks that each choice reaches Setting, PlayerPrefs or the game scene. Two of the tests then
 * leave the game through QuitBtn and Button1 and check that the menu, loaded again, shows what was
 * saved. Each test begins with Start on the menu.
 */
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MenuTests : BoardTest
    {
        [Fact]
        public void J8_NewGameSettingsStartThatGameAndComeBackOnTheMenu()
        {
            Start();
            Login login = Scenes.Find<Login>();
            Assert.True(login.PlayRedToggle.value && login.EasyToggle.value);
            // With these two toggles the asserts expect engine game mode 1 and Setting.Difficulty
            // 4, and playing black puts the black king on the left profile.
            NewGame("PlayBlackToggle", "MediumToggle");
            Assert.Equal(1, ChessEngine.GetInstance().getGameMode());
            Assert.Equal(4, Setting.Difficulty);
            Assert.Equal(Profile.BLACK_KING, TheBoard.LeftProfile.Piece.spriteName);

            // A later start holds nothing but what was saved.
            Setting.GameMode = 0;
            Setting.DifficultMode = 0;
            // QuitBtn opens the quit dialog, and its first button, Button1, confirms and goes back
            // to the Menu scene.
            Do("click QuitBtn", "click Button1");
            WaitFor(() => Host.SceneName == "Menu");
            login = Scenes.Find<Login>();
            Assert.True(login.PlayBlackToggle.value && login.MediumToggle.value);
            Assert.False(login.PlayRedToggle.value || login.EasyToggle.value);
        }

        [Fact]
        public void J9_PreferencesAreSavedOnHideAndUsedByTheGame()
        {
            // A score of 50, as the log-in sets it, opens the second board and piece set only.
            Setting.score = 50;
            Start();
            Do("call Login.PreferenceClick", "click Preference/SoundOff", "click Preference/English",
                "click Preference/Board3", "click Preference/Piece2");
            // At this score Board3 and Piece3 stay locked, so the Board3 click is refused and
            // Board1 stays selected, while the Piece2 choice is not yet in PlayerPrefs.
            Assert.Contains("Locked: Preference/Board3, Preference/Piece3", Screen());
            Assert.True(Scenes.Find<Preference>().Board1.value);
            Assert.True(AudioListener.pause);
            Assert.Equal("English", Localization.language);
            Assert.NotEqual(2, PlayerPrefs.GetInt("PieceID"));
            Do("click ClosePreferenceBtn");
            // Sound and Language read 1 when their key is missing, so the zeros show that the off
            // and English choices were written on close; BoardID 1 matches the Board1 toggle that
            // stayed selected.
            Assert.Equal(new[] { 0, 0, 1, 2 }, new[] { PlayerPrefs.GetInt("Sound", 1), PlayerPrefs.GetInt("Language", 1),
                PlayerPrefs.GetInt("BoardID"), PlayerPrefs.GetInt("PieceID") });

            Do("call Login.OpenNewGameDialog", "click PlayBtn");
            WaitFor(() => TheBoard != null && BoardRows().Contains("K"));
            Assert.Equal("board1", TheBoard.BoardTexture.mainTexture.name);
            foreach (Piece p in TheBoard.GetBoardData().GetBoardPieces())
            {
                // Empty squares are null entries in the piece array; every piece present must use
                // the Pieces2 atlas.
                Assert.True(p == null || p.Sprite.atlas.name == "Pieces2");
            }
        }

        [Fact]
        public void J10_LanguagePanelSwitchesTheTextsAndSavesTheLanguage()
        {
            Start();
            LanguagePanel panel = Scenes.Find<LanguagePanel>();
            // With no saved language the panel starts on Vietnamese, so the label read next is the
            // Vietnamese text compared below.
            Assert.True(panel.Vietnamese.value);
            string vietnamese = Localization.Get("player");
            Do("click LanguagePanel/English");
            // English is saved as 0; the default 1 is only what GetInt returns when the key is
            // missing.
            Assert.Equal(0, PlayerPrefs.GetInt("Language", 1));
            Do("call Login.OpenNewGameDialog", "click PlayBtn");
            WaitFor(() => TheBoard != null && TheBoard.LeftProfile.Name.text.Length > 0);
            Assert.Equal(Localization.Get("player"), TheBoard.LeftProfile.Name.text);
            Assert.NotEqual(vietnamese, TheBoard.LeftProfile.Name.text);

            // Back on the menu the panel shows the saved language.
            Do("click QuitBtn", "click Button1");
            WaitFor(() => Host.SceneName == "Menu" && Scenes.Find<LanguagePanel>().English.value);
        }
    }
}
