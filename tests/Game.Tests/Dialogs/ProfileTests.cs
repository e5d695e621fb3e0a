/*
 * Opens a Kin's profile with a mouse click in the editor's world, played as a new game. It then
 * checks the info card's name field, the Details dialog's name and thoughts, and its Skills tab.
 * Folk spawns the Kin and sends the chat commands that freeze it, so it stays under the cursor.
 */
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Game;
using Assets.Code.Utility;
using Game.Tests.Kin;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Dialogs
{
    /// <summary>A Kin's profile, opened by a click on the Kin in the played editor world.</summary>
    [Collection("Player")]
    public class ProfileTests
    {
        static Button Labelled(Transform parent, string label)
        {
            // Finds a button by its label, inactive ones included; First throws when no label
            // matches.
            return parent.GetComponentsInChildren<Button>(true).First(b => b.GetComponentInChildren<Text>().text == label);
        }

        [Fact]
        public void AClickOnAKinShowsItsNameThoughtsAndSkills()
        {
            Building.Tool.Editor();
            GameManager.GameMode = GameMode.New; // the editor's world, played: a click opens profiles
            var kin = Folk.Spawn(1)[0];
            Folk.Chat("/idkfa");
            // Cheats must be on before /freezekin is accepted; once frozen, the Kin stays where it
            // is put.
            Folk.Chat("/freezekin");
            kin.transform.position = World.Ground(4, 4).ToVector3() + new Vector3(0.5f, 0, 0.5f);
            UnityPlayer.Frame();
            // Aimed 0.4 above the Kin's feet so the ray meets the Kin rather than the ground.
            Input.mousePosition = Camera.main.WorldToScreenPoint(kin.transform.position + new Vector3(0, 0.4f, 0));
            // Holding the button for three frames and then releasing it makes one click.
            UnityPlayer.HoldKey(KeyCode.Mouse0, true);
            UnityPlayer.Frames(3);
            UnityPlayer.HoldKey(KeyCode.Mouse0, false);
            UnityPlayer.Frames(3);

            // The card beside the taskbar (its icons hidden) shows the name; its Details tab opens the Kin's dialog at its thoughts.
            var taskBar = World.Go("Canvas", "TaskBar").transform;
            Assert.False(taskBar.Find("MasterIconPanel").gameObject.activeSelf);
            var card = GameObject.Find("Canvas").transform.Cast<Transform>().Single(t => t.name.StartsWith("KinInfoCard"));
            Assert.Contains(card.GetComponentsInChildren<InputField>(true), f => f.text == kin.FullName);
            Labelled(card.Find("ButtonsPanel"), "Details").onClick.Invoke();
            var details = World.Go("Canvas", "Dialogs").transform.Cast<Transform>().Single(t => t.name.StartsWith("KinDetailDialog"));
            Assert.True(details.gameObject.activeSelf);
            Assert.Equal(kin.FullName, details.Find("KinNameText").GetComponentInChildren<Text>().text);
            var right = details.Find("RightPane");
            // The right pane opens on the Thoughts tab: its heading followed by each thought, in
            // order.
            Assert.Equal(new[] { "Thoughts" }.Concat(kin.Thoughts), Ui.Texts(right));

            Labelled(details, "Skills").onClick.Invoke();
            UnityPlayer.Frame();
            var skills = Ui.Texts(right);
            Assert.Equal("Skills", skills[0]);
            // After the heading come two texts per skill, e.g. 5 skills give 11 texts.
            Assert.Equal(kin.Skills.Skills.Count() * 2, skills.Length - 1);
            Assert.Contains(kin.Skills.Skills.First().SkillName.ToString(), skills);
            Assert.Empty(World.Errors);
        }
    }
}
