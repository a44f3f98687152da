/*
 * Shows one tank as a bordered tile with a label and progress bar. ID sets the border colour and
 * name, and State fills the bar and rewrites the label with a percentage or a status code name.
 * Since both write the label, the one changed last decides its text.
 */
namespace G70xToolMP.AppCore;
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls;
using TappedEventArgs = Microsoft.Maui.Controls.TappedEventArgs;

public partial class SmallTank: ContentView
{
    /// <summary>
    /// Label prefixes used by setLevelState, indexed by ID.
    /// </summary>
    public static string[] TankLabels = new string[9]{ "FR1", "GR1", "BL1", "FR2", "GR2", "BK2", "GR3", "LPG", "Unknown" };
    protected bool isSelected = true;

    public SmallTank() {
        InitializeComponent();
    }

    #region Properties

    public bool IsSelected {
        get {
            return isSelected;
        }
        set {
            isSelected = value;
            base.Opacity = isSelected ? 1f : 0.35f;
            SolidColorBrush stroke =
                (Application.Current.RequestedTheme == AppTheme.Light)? Brush.Black : Brush.White;
            mainBorder.Stroke = isSelected ? stroke : Brush.Gray;
        }
    }

    public event EventHandler Tapped;
    private void borderTapped(object sender, TappedEventArgs e) {
        this.Tapped?.Invoke(this, e);
    }

    public int State {
        get {
            return (int)GetValue(StateProperty);
        }
        set {
            SetValue(StateProperty, value);
        }
    }

    /// <summary>
    /// Property-changed callbacks don't run for the default -1, so the label keeps its ID text
    /// until a State value is assigned.
    /// </summary>
    public static readonly BindableProperty StateProperty =
        BindableProperty.Create(nameof(State), typeof(int), typeof(SmallTank), -1,
            BindingMode.TwoWay,
            propertyChanged: OnStateChanged);
    
    private static void OnStateChanged(BindableObject bindable, object oldValue, object newValue) {
        SmallTank smallTank = (SmallTank) bindable;
        int state = (int) newValue;
        smallTank.setLevelState(state);
    }

    protected void setLevelState(int level) {
        // Up to 100 the value is a percentage: 42 with ID 0 gives "FR1 42%" and a bar at 0.42,
        // negatives leave the bar empty, and 100 fills it.
        if (level < 101) {
            label.Text = String.Format("{0} {1}%", TankLabels[ID], level);
            double prog = 0.0;
            if (level > -1) {
                if (level < 100)
                    prog = level / 100.0;
                else
                    prog = 1.0;
            }
            pbar.Progress = prog;
        }
        else {
            // 101 to 112 (SHT to BID) and 113 (NA) show the code name, while 114 and above show
            // only "UNK".
            if (level < (int)TankException.NA) {
                TankException exLevel = (TankException)level;
                label.Text = String.Format("{0} {1}", TankLabels[ID], exLevel.ToString());
                pbar.Progress = 0.0;
            }
            else if (level < (int)TankException.UNK) {
                TankException exLevel = (TankException) level;
                label.Text = String.Format("{0} {1}", TankLabels[ID], exLevel.ToString());
                pbar.Progress = 0.0;
            }
            else {
                label.Text = "UNK";
                pbar.Progress = 0.0;
            }
        }
    }

    public int ID {
        get {
            return (int)GetValue(IDProperty);
        }
        set {
            SetValue(IDProperty, value);
        }
    }

    public static readonly BindableProperty IDProperty =
        BindableProperty.Create(nameof(ID), typeof(int), typeof(SmallTank), (int)TankId.Unknown,
            BindingMode.TwoWay,
            propertyChanged: OnIDChanged);
    
    private static void OnIDChanged(BindableObject bindable, object oldValue, object newValue) {
        SmallTank smallTank = (SmallTank) bindable;
        int id = (int) newValue;
        // Clamps only from above, so an ID past Unknown shows the Unknown colour and name.
        id = (id < (int)TankId.Unknown) ? id : (int)TankId.Unknown;
        smallTank.mainBorder.Background = GTank.TankColor[id];
        smallTank.label.Text = GTank.TankLabels[id];
    }

    #endregion

    /// <summary>
    /// None is 100 so the codes count from 101, just above the percentage range of State.
    /// </summary>
    private enum TankException : int {
        None = 100, SHT, OPN, BCE, STA, NTO,
        NBO, NCA, CHK, OUT, DIS, INI, BID,
        NA, UNK
    }
}
