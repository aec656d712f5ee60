/*
 * Builds a borderless, semi-transparent, topmost tooltip form that is placed at the cursor plus
 * Offset whenever it is shown. SetAnnotationForm fills an Image tab and a Comment tab from one
 * annotation. SetExpForm adds one tab per survey in VR.spatial_exp_results whose title matches,
 * holding question labels and star rating rows, and sizes the form to fit. Both keep label1's text
 * as a key and return early when it already matches, so repeated idle calls over the same element
 * don't rebuild the tabs.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

using Newtonsoft.Json;

namespace SpatialAnalysisDynamo.Helpers
{
    class JtTooltipForm2 : Form
    {
        private Label label1;
        private TabControl tabControl1;
        private Label RevitId;

        /// <summary>
        /// Pixel offset added to the cursor position whenever the form is placed; the constructor
        /// sets it to 10 px right of the cursor.
        /// </summary>
        public Point Offset { get; set; }

        public void SetText(string s) {
        }

        public void SetGroupBoxes(int[] indexes)
        {


        }

        public void SetAnnotationForm(CAnnotationObject result)
        {
            // Showing the tab control and setting the size come before the early return, so they
            // apply even when the content is reused.
            tabControl1.Show();
            this.Size = new Size(387, 279);
            // The key is participant name, " : " and Id, e.g. "P1 : 3"; a match means this
            // annotation is already displayed.
            if (label1.Text == result.parent.sessionData.participantName + " : " + result.Id)
            return;

            label1.Text = result.parent.sessionData.participantName + " : " + result.Id;


            // Existing pages are disposed from a copied list, then the collection is cleared, so
            // each rebuild starts with no tabs.
            foreach (TabPage page in tabControl1.TabPages.Cast<TabPage>().ToList()) page.Dispose();
            tabControl1.TabPages.Clear();
            TabPage imgtab = new TabPage("Image");
            tabControl1.TabPages.Add(imgtab);
            
            // The Image tab is always added; with no screenshots it stays empty, otherwise it
            // shows the first one, read from VR._JSONFolderPath plus "/" plus its name and ".png".
            if (result.screenshots != null && result.screenshots.Count() > 0)
            {

                PictureBox pictureBox1 = new PictureBox();
                pictureBox1.ImageLocation = VR._JSONFolderPath + "/" + result.screenshots[0] + ".png";

                pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
                pictureBox1.Size = new System.Drawing.Size(360, 250);
                imgtab.Controls.Add(pictureBox1);
            }
            TabPage comtab = new TabPage("Comment");
            tabControl1.TabPages.Add(comtab);
            Label comLabel = new Label();
            comLabel.Location = new System.Drawing.Point(10, 10);
            comLabel.Size = new System.Drawing.Size(355, 245);
            comLabel.Text = " [" + String.Join(", ", result.tags) + "]" + Environment.NewLine + result.text;
            comtab.Controls.Add(comLabel);

            imgtab.Size = new System.Drawing.Size(365, 245);
            tabControl1.Size = new System.Drawing.Size(370, 245);
        }

        public void SetExpForm(CSpatialExperienceObject result)
        {
            tabControl1.Show();
            // The title is the key here, and unlike SetAnnotationForm no size is set before
            // returning, so the last built size is kept.
            if (label1.Text == result.title) return;


            label1.Text = result.title;

            foreach (TabPage page in tabControl1.TabPages.Cast<TabPage>().ToList()) page.Dispose();
            tabControl1.TabPages.Clear();
            // Every survey with this title across all results gets its own tab named after its
            // participant; when several match, the sizes set by the last one stand.
            foreach (CSpatialExperience spatialExperience in VR.spatial_exp_results)
            {

                foreach (CSpatialExperienceObject survey in spatialExperience.surveys)
                {
                    if (survey.title == result.title)
                    {
                        TabPage tabPage = new TabPage(survey.parent.sessionData.participantName);
                        tabControl1.TabPages.Add(tabPage);
                        int startPosY = 10;
                        int startPosX = 10;
                        int middleX = 100;
                        int rightX = 250;
                        double height = 20;
                        double gap = height + 5;
                        // Height estimate: (questions + rating rows + 2) rows of 25 px plus 20 px
                        // of margin. Example: 3 questions with one rating row each give
                        // 8*25+10+10 = 220.
                        double bottomgap = (survey.questions.Count() + survey.questions.Sum(q => q.semanticDifferentials.Count()) + 2) * gap + startPosY + 10;

                        tabPage.Controls.Clear();
                        foreach (CQuestion question in survey.questions)
                        {
                            Label qu = new Label();
                            qu.Location = new System.Drawing.Point(startPosX, startPosY);
                            qu.Size = new System.Drawing.Size(360, (int)height);
                            qu.Text = question.question;
                            tabPage.Controls.Add(qu);
                            startPosY += (int)gap;

                            foreach (CRank rank in question.semanticDifferentials)
                            {
                                // Builds rank.size hollow stars and fills only the one at position
                                // input; size 5 and input 3 give ☆ ☆ ★ ☆ ☆, and input 0 leaves all
                                // of them hollow.
                                string[] inputs = Enumerable.Repeat("☆", rank.size).ToArray();
                                if (rank.input > 0) { inputs[rank.input - 1] = "★"; }

                                // Each rating row has three labels at x 10, 100 and 250: negative
                                // pole, stars, positive pole.
                                Label leftside = new Label();
                                leftside.Location = new System.Drawing.Point(startPosX, startPosY);
                                leftside.Size = new System.Drawing.Size(90, (int)height);
                                leftside.Text = rank.negativePolar;
                                tabPage.Controls.Add(leftside);

                                Label middleside = new Label();
                                middleside.Location = new System.Drawing.Point(middleX, startPosY);
                                middleside.Size = new System.Drawing.Size(140, (int)height);
                                middleside.Text = String.Join(" ", inputs);
                                tabPage.Controls.Add(middleside);

                                Label rightside = new Label();
                                rightside.Location = new System.Drawing.Point(rightX, startPosY);
                                rightside.Size = new System.Drawing.Size(90, (int)height);
                                rightside.Text = rank.positivePolar;
                                tabPage.Controls.Add(rightside);
                                startPosY += (int)gap;
                            }

                        }
                        // The tab control adds 10 px to bottomgap and the form adds 50 px; with
                        // bottomgap 220 the form becomes 387 by 270.
                        tabPage.Size = new System.Drawing.Size(370, (int)bottomgap + 5);
                        tabControl1.Size = new System.Drawing.Size(370, (int)bottomgap + 10);
                        this.Size = new System.Drawing.Size(387, (int)bottomgap + 25 + 15 + 10);

                    }
                }

            }
        }



        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Placing at show time, and again in OnVisibleChanged, keeps the form beside the
            // cursor each time it becomes visible.
            Location = new Point(MousePosition.X + Offset.X, MousePosition.Y + Offset.Y);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                Location = new Point(MousePosition.X + Offset.X, MousePosition.Y + Offset.Y);
            }
        }


        public JtTooltipForm2()
        {
            InitializeComponent();

            // Borderless, 80% opaque, kept off the taskbar and always on top.
            FormBorderStyle = FormBorderStyle.None;
            this.Name = "JtTooltipForm";
            Opacity = 0.8;
            ShowInTaskbar = false;
            TopMost = true;


            this.ResumeLayout(false);
            this.PerformLayout();

            this.Offset = new Point(10, 0);
        }

        private void InitializeComponent()
        {
            this.RevitId = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.SuspendLayout();
            // 
            // RevitId
            // 
            this.RevitId.AutoSize = true;
            this.RevitId.Location = new System.Drawing.Point(18, 224);
            this.RevitId.Name = "RevitId";
            this.RevitId.Size = new System.Drawing.Size(0, 17);
            this.RevitId.TabIndex = 6;
            this.RevitId.Visible = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(16, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(46, 17);
            this.label1.TabIndex = 7;
            this.label1.Text = "label1";
            // 
            // tabControl1
            // 
            this.tabControl1.Location = new System.Drawing.Point(13, 30);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(344, 173);
            this.tabControl1.TabIndex = 5;
            // 
            // JtTooltipForm2
            // 
            this.ClientSize = new System.Drawing.Size(369, 232);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.RevitId);
            this.Controls.Add(this.tabControl1);
            this.Name = "JtTooltipForm2";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
