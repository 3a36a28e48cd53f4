/*
 * Draws one device's module topology on a WinForms tab page and keeps it current with a background
 * polling thread. The constructor hooks tab, tab control, trackbar and form events on the UI
 * thread, then starts Do_Thread, which walks slVisualM and calls ReadReg to fill each
 * VisualModule's readStruct with holding registers, two telnet replies, a frame color, error flags
 * and tooltip text. ReadReg hands redraws back to the UI thread through Invoke, and tab_Paint and
 * tabControl_DrawItem read the same readStruct values to color module frames and the tab header.
 * Module size and spacing come from a static zoom factor set from the trackbar, so painting and
 * hit testing use the same scaled layout. Mouse handlers map the cursor to a module index through
 * FindModuleFromPoint to show a tooltip or start an external program for that module.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

namespace ConveyMaintenance
{
   
         /// <summary>
         /// One instance per tab page; the zoom factor, the status colors and bUpdateDict are
         /// static and so are shared by every instance.
         /// </summary>
         public class DrawTopology
        {
            /// <summary>
            /// Passed by ref to Do_Thread and set true after the first full polling pass; until
            /// then tabControl_DrawItem starts the header color at the warning color.
            /// </summary>
            bool bReadComplete;
            Device d;  
            /// <summary>
            /// Modules shown on this tab, each with its grid row and column, parent link and the
            /// readStruct that the polling thread fills and the paint code reads.
            /// </summary>
            public SafeList<VisualModule> slVisualM;
            Font _font;      
            TabPage tabPage { get; set; } = null;

            
            /// <summary>
            /// Status colors are compared by value in tabControl_DrawItem, so the header logic
            /// depends on readStruct.colorToUpdate holding exactly one of these.
            /// </summary>
            public static Color colorNoProblem = Color.Transparent;
            public static Color colorWarning = Color.Orange;
            public static Color colorProblem = Color.Red;
            public static Color colorText = Color.Black;

            
            /// <summary>
            /// Base sizes in pixels at zoom 1; code reads them only through the scaled properties
            /// below.
            /// </summary>
            static int _Distance_Between_Modules = 40;
            static int _Module_Width = 40;
            static int _Module_Heigth = 24;

            /// <summary>
            /// Static, so moving any instance's trackbar rescales every tab. Computed as 0.5 +
            /// value * 0.25: value 2 gives 1.0 and value 4 gives 1.5.
            /// </summary>
            static double zoomkoef = 1;

            public static int Distance_Between_Modules
            {
                // The cast truncates; at zoom 0.75 the module width is 30 and the height is 18.
                get { return (int)(_Distance_Between_Modules * zoomkoef); }
            }
            public static int Module_Width
            {
                get { return (int)(_Module_Width * zoomkoef); }
            }
            public static int Module_Heigth
            {
                get { return (int)(_Module_Heigth * zoomkoef); }
            }
            /// <summary>
            /// Builds a new Font on every read, scaled from _font; the caller owns it and must
            /// dispose it, as tab_Paint does with using.
            /// </summary>
            Font font
            {
                get { return new Font(_font.FontFamily, (float) (_font.Size * zoomkoef)); }
            }
            TrackBar trackBar;
            TabControl tabControl;            
            bool bUpdateProperties;
            /// <summary>
            /// Fixed vertical offset that is not scaled by zoom; it moves modules and their labels
            /// below the top edge of the page.
            /// </summary>
            int deltaY = 10;
            /// <summary>
            /// Last external program started by a double click; replaced on the next one.
            /// </summary>
            Process process;
            /// <summary>
            /// Per-tab run flag: Do_Thread keeps polling only while its tab's entry is true.
            /// </summary>
            public static ConcurrentDictionary<TabPage, bool> bUpdateDict = new ConcurrentDictionary<TabPage, bool>();

            /// <summary>
            /// Scratch field reused for each module in tab_Paint to hold the chosen picture.
            /// </summary>
            Image img = null;
            /// <summary>
            /// Every bitmap is copied from the resources once per instance, so painting does not
            /// reload them.
            /// </summary>
            Image imgERSC = new Bitmap(Properties.Resources.ERSC);
            Image imgZoneMax = new Bitmap(Properties.Resources.zonemax);
            Image imgCNIP = new Bitmap(Properties.Resources.VFD2);
            Image imgDRC = new Bitmap(Properties.Resources.DRC_256);
            Image imgAi = new Bitmap(Properties.Resources.Ai);
            Image imgAi2 = new Bitmap(Properties.Resources.Ai2);
            Image imgCL_IO = new Bitmap(Properties.Resources.CL_IO);
            Image imgSEW = new Bitmap(Properties.Resources.SEW);
            Image imgSEW_IO = new Bitmap(Properties.Resources.SEW_IO);
            Image imgLaptop = new Bitmap(Properties.Resources.Laptop);

            /// <summary>
            /// Serial number of the module whose tooltip was shown last; 0 means the tooltip is not
            /// on a module.
            /// </summary>
            uint tipSN = 0;

            /// <summary>
            /// Wires the handlers and starts polling; slVisualM must be filled in before this runs,
            /// because the thread begins reading it at once.
            /// </summary>
            public DrawTopology(TabPage tabPage, Device d , TrackBar trackBar, SafeList<VisualModule> slVisualM)
            {
                this.d = d;

                // Invoke runs the control work on the tab's UI thread and blocks until it is done,
                // so the handlers are hooked up before the thread starts.
                tabPage.Invoke(new Action(() =>
                {
                    this.tabPage = tabPage;
                    this.trackBar = trackBar;
                    tabControl = (TabControl)tabPage.Parent;
                    // Zoom comes from the trackbar's current value, using the same formula as
                    // trackBar_ValueChanged.
                    zoomkoef = 0.5 + trackBar.Value * 0.25;
                    tabPage.Cursor = Cursors.WaitCursor;

                    // Base font size at zoom 1; the font property scales it for module labels.
                    _font = new Font(tabPage.Font.FontFamily, 6.2f);

                    this.slVisualM = slVisualM;

                    // DrawItem is raised for every tab header, so the handler returns early for
                    // pages other than its own.
                    tabControl.DrawItem += tabControl_DrawItem;
                    tabControl.SelectedIndexChanged += tabControl_SelectedIndexChanged;

                    tabPage.Paint += tab_Paint;
                    tabPage.MouseHover += tab_MouseHover;
                    tabPage.MouseMove += tab_MouseMove;
                    tabPage.DoubleClick += tabPage_DoubleClick;

                    // The form's PropertiesChanged event only sets a flag; Do_Thread reads it and
                    // repaints once its current pass has finished.
                    trackBar.ValueChanged += trackBar_ValueChanged;

                    ((Form1)tabControl.Parent).PropertiesChanged += _PropertiesChangedEvent;

                    tabPage.Invalidate();
                    tabPage.Cursor = Cursors.Default;

                }));

                // Passing the field by ref lets the thread's write reach the same bReadComplete
                // that tabControl_DrawItem reads.
                Thread t = new Thread(() =>
                {
                    Do_Thread(slVisualM, tabPage, ref bReadComplete);
                });
                 
                // The entry is added before Start so the first bUpdateDict[tab] lookup in
                // Do_Thread finds the key; TryAdd keeps any value already stored for this tab.
                bUpdateDict.TryAdd(tabPage, true);

                t.Start();
            }

            private void _PropertiesChangedEvent()
            {
                // Set here and cleared by Do_Thread after the pass that sees it.
                bUpdateProperties = true;
            }

            private void tabPage_DoubleClick(object sender, EventArgs e)
            {
                // Only the visible tab reacts, because several instances handle events for pages
                // of the same tab control.
                if (tabPage != tabControl.SelectedTab) return;

                // Client coordinates plus the scroll offsets give unscrolled drawing coordinates,
                // the space FindModuleFromPoint works in.
                Point pAbsolut = tabPage.PointToClient(Cursor.Position);

                int shiftX = tabPage.HorizontalScroll.Value;
                int shiftY = tabPage.VerticalScroll.Value;

                pAbsolut.X += shiftX;
                pAbsolut.Y += shiftY;

                int found_Nr = FindModuleFromPoint(pAbsolut);
                
                // Index -1 (the laptop icon) and -2 (no module) start nothing.
                if(found_Nr >= 0)
                {
                    // Close frees the previous Process object; it does not stop the program that
                    // object started.
                    if (process != null) process.Close();

                    process = new Process();
                    ProcessStartInfo startInfo = new ProcessStartInfo();

                    // GetDirectoryName removes the trailing backslash, so a separator is added
                    // when the file name is built.
                    startInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Industrial Software\\EasyRoll\\");
                    startInfo.FileName = startInfo.WorkingDirectory + "\\" + Properties.Settings.Default.EasyRollname + ".exe";

                    if (!System.IO.File.Exists(startInfo.FileName))
                    {
                        // Second candidate under the 32-bit Program Files folder; this directory
                        // keeps its trailing backslash, so no separator is added.
                        startInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Industrial Software\\EasyRoll\\";
                        startInfo.FileName = startInfo.WorkingDirectory + Properties.Settings.Default.EasyRollname  + ".exe";
                    }
                    if (!System.IO.File.Exists(startInfo.FileName))
                    {
                        // Last candidate is the bare file name, leaving the lookup to
                        // Process.Start; WorkingDirectory keeps the 32-bit path.
                        startInfo.FileName = Properties.Settings.Default.EasyRollname + ".exe";
                    }
                    // The module's IP address is the only command-line argument.
                    startInfo.Arguments = slVisualM[found_Nr].node.csIP;
                    process.StartInfo = startInfo;
                    process.Start();
                }
            }

            /// <summary>
            /// Hides this page's tooltip on a tab switch so it does not stay over a page that is no
            /// longer shown.
            /// </summary>
            private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
            {
                ((Form1)tabControl.Parent).modulesTip.Hide(tabPage);
            }

            /// <summary>
            /// Header color: red if any module has the problem color or a read error; otherwise
            /// orange if the first pass is unfinished or any module warns; otherwise transparent,
            /// or white on the selected tab.
            /// </summary>
            private void tabControl_DrawItem(object sender, DrawItemEventArgs e)
            {
                if (slVisualM == null) return;

                if (tabControl.TabPages[e.Index] != tabPage) return;
                
                Color col = bReadComplete ? colorNoProblem : colorWarning;

                if (slVisualM.Exists(t => t.readStruct != null && 
                (t.readStruct.colorToUpdate == colorProblem || t.readStruct.stateToplogy == StateTopology.ST_READNG_ERR)))
                {
                    col = colorProblem;
                }
                else if (col != colorProblem)
                {
                    if (slVisualM.Exists(t => t.readStruct != null && t.readStruct.colorToUpdate == colorWarning))
                    {
                        col = colorWarning;
                    }
                }                

                // Only a selected tab with no issues turns white; warning and problem colors stay
                // on the selected tab too.
                if (col == colorNoProblem && tabControl.SelectedIndex == e.Index) col = Color.White;

                using (Brush backBrush = new SolidBrush(col)) e.Graphics.FillRectangle(backBrush, e.Bounds);

                Rectangle r = e.Bounds;
                r.Inflate(-3, -1);

                Brush TextBrush = new SolidBrush(tabPage.ForeColor);
                // The selected tab's label uses the full font size and the others are 1 point
                // smaller.
                Font f = new Font(tabControl.Font.FontFamily, tabControl.SelectedIndex == e.Index ? tabControl.Font.Size : tabControl.Font.Size - 1f);
                e.Graphics.DrawString(tabControl.TabPages[e.Index].Text, f, TextBrush, r);
                TextBrush.Dispose();
                f.Dispose();

                // The exclamation icon is drawn over the left end of the header when any module
                // reports a real-time error.
                if (slVisualM.Exists(t => t.readStruct != null && t.readStruct.bRealTimeErrorToUpdate))
                {
                    e.Graphics.DrawIcon(SystemIcons.Exclamation, new Rectangle(r.X, r.Y, r.Height, r.Height));
                }                
            }


            private void tab_Paint(object sender, PaintEventArgs e)
            {
                // The form's topology update runs before the modules' rows and columns are read
                // below.
                ushort maxregister;
                ((Form1)tabPage.Parent.Parent)._update_Topology_based_on_current_screen_and_zoom(slVisualM, (float)zoomkoef, out maxregister);

                // AutoScrollPosition is negative when scrolled, so this shift lets all drawing use
                // unscrolled coordinates; the mouse handlers add the scroll values to match.
                e.Graphics.TranslateTransform(tabPage.AutoScrollPosition.X, tabPage.AutoScrollPosition.Y);
                // The laptop icon at the origin stands for the device; FindModuleFromPoint returns
                // -1 over this area.
                e.Graphics.DrawImage(imgLaptop, 0, deltaY,  Module_Width + 15, Module_Width + 15);

                Pen p1 = new Pen(colorText, 2.0f);
                Pen p2 = new Pen(colorText, 2.0f);
                p2.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;

                // Largest row and column drawn, used after the loop to size the scroll area.
                int max_row = 0, max_col = 0;

                for (int i = 0; i < slVisualM.Count; i++)
                {
                    // wRow is 1-based and wColumn is used as it is. At zoom 1, row 2 and column 1
                    // give x_pos 1 * 80 = 80 and y_pos 1 * 88 = 88.
                    int row = slVisualM[i].wRow - 1;
                    int column = slVisualM[i].wColumn;
                    if (row > max_row) max_row = row;
                    if (column > max_col) max_col = column;
                    // Label drawn under the module: serial number on the first line and IP on the
                    // second.
                    string tooltipText = "SN:" + slVisualM[i].node.dwSerNo.ToString() + "\n" + slVisualM[i].node.csIP;

                    int x_pos = column * (Distance_Between_Modules + Module_Width);
                    int y_pos = row * (Distance_Between_Modules + Module_Heigth * 2);

                    // The frame is black until the module has a readStruct, then takes the color
                    // the polling thread set.
                    Brush b = new SolidBrush(slVisualM[i].readStruct == null? colorText: slVisualM[i].readStruct.colorToUpdate);
                    Pen penModuleColor = new Pen(b,3.0f);

                    //update mouse detection point rect.
                    slVisualM[i].rect = new Rectangle(x_pos - 10, y_pos + deltaY- 4, Module_Width + 15, Module_Heigth + 9);

                    e.Graphics.DrawRectangle(penModuleColor, x_pos - 3 , y_pos + deltaY - 3, Module_Width + 6, Module_Heigth + 6);
                    penModuleColor.Dispose();
                    b.Dispose();

                    // The picture is chosen by the high nibble of bHW_SubType, then by the exact
                    // value for some images; any other nibble falls back to imgERSC. For example
                    // 0x96 has nibble 0x90 and matches case 0x96, so imgAi2 is used.
                    if ((slVisualM[i].node.disPingData.bHW_SubType & 0xF0) == 0x00)
                    {
                        if ( (slVisualM[i].node.disPingData.bHW_SubType & 0xFF) == 4 ) img = imgZoneMax;
                        else img = imgERSC;                    
                    }
                    else if ((slVisualM[i].node.disPingData.bHW_SubType & 0xF0) == 0x20) img = imgCNIP;
                    else if ((slVisualM[i].node.disPingData.bHW_SubType & 0xF0) == 0x30) img = imgDRC;
                    else if ((slVisualM[i].node.disPingData.bHW_SubType & 0xF0) == 0x90)
                    {
                        switch(slVisualM[i].node.disPingData.bHW_SubType & 0xFF)
                        {
                            case 0x96  : img = imgAi2; break; //L
                            case 0x97:  img = imgSEW; break; //SEW
                            default: img = imgAi; break;
                        }                        
                    }
                    else if ((slVisualM[i].node.disPingData.bHW_SubType & 0xF0) == 0xC0) img = (slVisualM[i].node.disPingData.bHW_SubType & 0xFF) == 0xC7 ? imgSEW_IO :  imgCL_IO;
                    else img = imgERSC;

                    e.Graphics.DrawImage(img, x_pos, y_pos + deltaY, Module_Width, Module_Heigth);

                    // Error icon overlaid on the module's left edge.
                    if ( slVisualM[i].readStruct != null && slVisualM[i].readStruct.bRealTimeErrorToUpdate) e.Graphics.DrawIcon(SystemIcons.Exclamation, new Rectangle(x_pos - 10, y_pos + deltaY - 2, Module_Heigth, Module_Heigth));
                    

                    using (Font textFont = this.font)
                    using (Brush textBrush = new SolidBrush(colorText)) e.Graphics.DrawString(tooltipText, textFont, textBrush, x_pos, y_pos + Module_Heigth + 4 + deltaY);


                    // A module with no parent links to the laptop: it is treated as row 0, column
                    // 0, with x shifted by 12 pixels.
                    int parentRow = (slVisualM[i].parentVModule == null) ? 0 : slVisualM[i].parentVModule.wRow - 1;
                    int parentColumn = slVisualM[i].parentVModule == null ? 0 : slVisualM[i].parentVModule.wColumn;
                    int parent_x_pos = parentColumn * (Distance_Between_Modules + Module_Width) + (slVisualM[i].parentVModule == null ? 12 : 0);
                    int parent_y_pos = parentRow * (Distance_Between_Modules + Module_Heigth * 2);

                    // MODIFY is -8, so the line height y_pos + Module_Heigth - MODIFY is 2 pixels
                    // above the bottom of the module picture, which is drawn from y_pos + deltaY.
                    int MODIFY = 2 - deltaY;

                    // Dotted pen for modules marked bLinked_With_Dots, solid otherwise.
                    Pen penToDraw = slVisualM[i].bLinked_With_Dots? p2: p1;
                    // Same row: a straight line from this module's left edge to the parent's right
                    // edge.
                    if (row == parentRow)
                    {
                        e.Graphics.DrawLine(penToDraw, x_pos, y_pos + Module_Heigth - MODIFY, parent_x_pos + Module_Width, parent_y_pos + Module_Heigth - MODIFY);
                    }                    
                    else
                    {
                        //up to down
                        if (slVisualM[i].parentVModule == null)
                        {
                            // No parent on another row: a short stub left by half a module width,
                            // then a diagonal to 1.5 module widths across on row 0, beside the
                            // laptop.
                            e.Graphics.DrawLine(penToDraw, x_pos, y_pos + Module_Heigth - MODIFY, x_pos - Module_Width / 2, y_pos + Module_Heigth - MODIFY);
                            e.Graphics.DrawLine(penToDraw, x_pos - Module_Width / 2, y_pos + Module_Heigth - MODIFY, Module_Width * 3 / 2, parent_y_pos + Module_Heigth - MODIFY);
                        }
                        else
                        {
                            // Parent on another row: a stub left of this module, a stub right of
                            // the parent reaching 4/3 module widths, then a zigzag joining the two
                            // stub ends.
                            e.Graphics.DrawLine(penToDraw, x_pos, y_pos + Module_Heigth - MODIFY, x_pos - Module_Width / 3, y_pos + Module_Heigth - MODIFY);
                            e.Graphics.DrawLine(penToDraw, parent_x_pos,  parent_y_pos + Module_Heigth - MODIFY, parent_x_pos + Module_Width *4/3, parent_y_pos + Module_Heigth - MODIFY);

                            if (row > parentRow)
                            {
                                // Half the vertical gap: at zoom 1, rows 2 and 0 give y_pos 176
                                // and 0, so delta_y_pos is 88 and the diagonal crosses the middle
                                // of the gap.
                                int delta_y_pos = (y_pos - parent_y_pos) / 2;
                                e.Graphics.DrawLine(penToDraw, x_pos - Module_Width / 3, y_pos + Module_Heigth - MODIFY, x_pos - Module_Width / 3, y_pos + Module_Heigth - MODIFY - delta_y_pos);
                                e.Graphics.DrawLine(penToDraw, x_pos - Module_Width / 3, y_pos + Module_Heigth - MODIFY - delta_y_pos, parent_x_pos + Module_Width* 4 / 3, parent_y_pos + Module_Heigth - MODIFY + delta_y_pos);
                                e.Graphics.DrawLine(penToDraw, parent_x_pos + Module_Width * 4 / 3, parent_y_pos + Module_Heigth - MODIFY, parent_x_pos + Module_Width * 4 / 3, parent_y_pos + Module_Heigth - MODIFY + delta_y_pos);
                            }
                            else if (row < parentRow)
                            {
                                // Mirror of the case above for a module above its parent; the
                                // signs of the vertical legs are reversed.
                                int delta_y_pos = (parent_y_pos - y_pos) / 2;
                                e.Graphics.DrawLine(penToDraw, x_pos - Module_Width / 3, y_pos + Module_Heigth - MODIFY, x_pos - Module_Width / 3, y_pos + Module_Heigth - MODIFY + delta_y_pos);
                                e.Graphics.DrawLine(penToDraw, x_pos - Module_Width / 3, y_pos + Module_Heigth - MODIFY + delta_y_pos, parent_x_pos + Module_Width * 4 / 3, parent_y_pos + Module_Heigth - MODIFY - delta_y_pos);
                                e.Graphics.DrawLine(penToDraw, parent_x_pos + Module_Width * 4 / 3, parent_y_pos + Module_Heigth - MODIFY, parent_x_pos + Module_Width * 4 / 3, parent_y_pos + Module_Heigth - MODIFY - delta_y_pos);
                            }
                        }
                    }
                }
                p1.Dispose();
                p2.Dispose();

                // At zoom 1 with max_col 3 the width is 3 * 80 + 40 + 20 = 300; with max_row 1 the
                // height is 2 * 88 = 176.
                int max_x_pos = max_col * (Module_Width + Distance_Between_Modules) + Module_Width + Distance_Between_Modules / 2;
                int max_y_pos = (max_row + 1) * (Module_Heigth * 2 + Distance_Between_Modules);
                tabPage.AutoScrollMinSize = new Size(max_x_pos, max_y_pos);
            }

            /// <summary>
            /// Hover and move both call ShowTip, which decides whether the tooltip must change.
            /// </summary>
            private void tab_MouseHover(object sender, EventArgs e)
            {
                ShowTip();
            }

            private void tab_MouseMove(object sender, EventArgs e)
            {
                ShowTip();

            }
            /// <summary>
            /// Text from the previous call, compared so that Show is not called again with the same
            /// text on every mouse move.
            /// </summary>
            private string toolTextOld = "";
            private void ShowTip(bool bAlways = false)
            {
                if (tabPage != tabControl.SelectedTab) return;
                if (((Form1)tabPage.Parent.Parent).modulesTip == null) return;

                Point pAbsolut = tabPage.PointToClient(Cursor.Position);

                int shiftX = tabPage.HorizontalScroll.Value;
                int shiftY = tabPage.VerticalScroll.Value;

                // p keeps client coordinates for placing the tooltip, and pAbsolut is converted
                // for hit testing.
                Point p = pAbsolut;
                pAbsolut.X += shiftX;
                pAbsolut.Y += shiftY;

                int found_Nr = FindModuleFromPoint(pAbsolut);
                string tooltipText = "";
                bool bSerNo = false;

                if (found_Nr >= 0)
                {
                    Module m = slVisualM[found_Nr].node;
                    // readStruct.tooltipText is the detail text built by ReadReg or the error text
                    // from SetError, appended after serial number and IP.
                    tooltipText = "Serial Number: " + m.dwSerNo + "\nIP: " + m.csIP + (slVisualM[found_Nr].readStruct == null? "" : slVisualM[found_Nr].readStruct.tooltipText); 
                    // True when the cursor is still over the module from the previous call.
                    bSerNo = tipSN == m.dwSerNo;
                    tipSN = m.dwSerNo;
                }
                else if (found_Nr == -1)
                {
                    // Over the laptop icon the tooltip shows the device IP; for -2 the text stays
                    // empty and the tooltip is hidden below.
                    tooltipText = d.ip;
                    tipSN = 0;
                }

                if (tooltipText != "")
                {
                    // && binds tighter than ||, so the tooltip is shown when the text changed and
                    // the module changed, or whenever the tooltip is inactive or bAlways is set.
                    // It stays up for 65535 ms.
                    if (tooltipText != "" && tooltipText != toolTextOld && !bSerNo || (!((Form1)tabPage.Parent.Parent).modulesTip.Active || bAlways)) 
                        ((Form1)tabPage.Parent.Parent).modulesTip.Show(tooltipText, tabPage, p, 65535);
                }
                else
                {
                    tipSN = 0;
                    toolTextOld = "";
                    ((Form1)tabPage.Parent.Parent).modulesTip.Hide(tabPage);
                }

                // Also runs after a hide, leaving the empty string stored.
                toolTextOld = tooltipText;
            }

            /// <summary>
            /// Returns the module index under p, -1 for the laptop area, or -2 for nothing or an
            /// empty list; the first module whose box contains p wins.
            /// </summary>
            private int FindModuleFromPoint(Point p)
            {
                if (slVisualM == null || slVisualM.Count == 0) return -2;
                // The laptop check runs before the loop, so a module box that overlaps this area
                // never wins.
                if (p.X < Module_Width && p.Y < Module_Width + 15) return -1;
                for (int i = 0; i < slVisualM.Count; i++)
                {
                    int row = slVisualM[i].wRow - 1;
                    int column = slVisualM[i].wColumn;

                    int x_pos = column * (Distance_Between_Modules + Module_Width);
                    int y_pos = row * (Distance_Between_Modules + Module_Heigth * 2);

                    // The box runs from 0.4 widths left of the module to 0.4 spacings past its
                    // right edge, and down by its height plus a spacing; at zoom 1, column 1 and
                    // row 1 give x from 64 to 136 and y from 0 to 64, both ends excluded.
                    if (p.X > x_pos - Module_Width * 0.4 && p.X < x_pos + Module_Width + Distance_Between_Modules * 0.4 &&
                        p.Y > y_pos && p.Y < y_pos + Module_Heigth + Distance_Between_Modules) return i;
                }
                return -2;
            }

            /// <summary>
            /// Rectangle around a module and its label in the same layout as painting; an empty
            /// rectangle comes back when the list is null or the index is past the end.
            /// </summary>
            private Rectangle FindRectFromModule(int module)
            {
                Rectangle rec = new Rectangle(0, 0, 0, 0);
                if (slVisualM == null || slVisualM.Count <= module) return rec;

                int row = slVisualM[module].wRow - 1;
                int column = slVisualM[module].wColumn;

                int x_pos = column * (Distance_Between_Modules + Module_Width);
                int y_pos = row * (Distance_Between_Modules + Module_Heigth * 2);

                rec.X = x_pos - 15;
                rec.Y = y_pos;
                // At zoom 1 the width is 40 + 20 = 60 and the height is 24 + 80 + 10 = 114.
                rec.Width = (int)(Module_Width + Distance_Between_Modules * 0.5);
                rec.Height = Module_Heigth + Distance_Between_Modules * 2 + deltaY;
                return rec;
            }

            private void trackBar_ValueChanged(object sender, EventArgs e)
            {
                // Changes the static zoom for every instance, then invalidates the tab control and
                // its pages so they repaint at the new scale.
                zoomkoef = 0.5 + ((TrackBar)sender).Value * 0.25;
                tabControl.Invalidate(true);
            }

            /// <summary>
            /// Polling loop for one tab. Each pass reads every module in order and then waits. The
            /// loop repeats until the tab's flag in bUpdateDict is false.
            /// </summary>
            private bool Do_Thread(SafeList<VisualModule> slVisualM, TabPage tab, ref bool bReadComplete)
            {
                while (bUpdateDict[tab])
                {
                    DateTime passStart = DateTime.Now;
                    // The flag is read before the pass, so the repaint it asks for happens after a
                    // pass started after the change.
                    bool UpdateProp = bUpdateProperties;
                    for (int i = 0; i < slVisualM.Count; i++)
                    {
                        VisualModule v = slVisualM[i];
                        ReadReg(v);
                    }

                    // Set after every pass; only the first one changes tabControl_DrawItem's
                    // starting color.
                    bReadComplete = true;

                    if (UpdateProp)
                    {
                        bUpdateProperties = false;
                        // The worker thread cannot touch controls, so Invoke runs the repaint on
                        // the UI thread and waits for it.
                        tabControl.Invoke(new Action(() =>
                        {
                            tabControl.Invalidate(true);                    
                        }));
                    }

                    TimeSpan passTime = DateTime.Now - passStart;
                    // Sleeps a full 2000 ms whenever the pass took under 2 s, so a 500 ms pass
                    // starts the next one about 2.5 s after it began; longer passes go straight
                    // on.
                    if (passTime.TotalMilliseconds < 2000) Thread.Sleep(2000);           
                }
                return true;
            }

            /// <summary>
            /// Reads NumRegs registers with up to three attempts and throws if none returns enough
            /// values. Results go into pVAL at their own register numbers, so pVAL must hold at
            /// least startAddress + NumRegs entries.
            /// </summary>
            void Read(ref UInt16[] pVAL, modbus mb, UInt16 startAddress, UInt16 NumRegs, ref bool bUpdateScreen)
            {
                int i = 3;
                UInt16[] tempVAL = null;
                for (; i > 0; --i)
                {
                    tempVAL = mb.ReadHoldingRegister(startAddress, NumRegs);
                    if (tempVAL != null && tempVAL.Length >= NumRegs) break;
                }
                if (tempVAL == null || tempVAL.Length < NumRegs)
                    throw new Exception("Error in Read(" + mb._CURRENT_IP + ", " + startAddress + ", " + NumRegs + ") -" + mb._STATUS);
                // bUpdateScreen is set only when bits under the register's dmask mask change;
                // registers not in dmask use mask 0 and never set it. With mask 0x7fc0, going from
                // 0x0001 to 0x0002 leaves it unchanged, but 0x0040 sets it.
                for (UInt16 r = startAddress; r < startAddress + NumRegs; r++)
                {
                    UInt16 mask = dmask.ContainsKey(r) ? dmask[r] : (UInt16)0;
                    if ((pVAL[r] & mask) != (tempVAL[r - startAddress] & mask))
                    {
                        bUpdateScreen = true;
                    }
                    pVAL[r] = tempVAL[r - startAddress];
                }
            }

            /// <summary>
            /// Registers whose masked bits decide whether a change in value asks for a redraw.
            /// </summary>
            Dictionary<UInt16, UInt16> dmask = new Dictionary<UInt16, UInt16>()
            {
                {18, 0xffff},//MODULE_TYPE reset 3 hrs
                {35, 255},//MDR_SENSOR_ERROR[0]
                {36, 255},//MDR_SENSOR_ERROR[1]
                {58, 0x7fc0},//MDR_MOTER_ERROR_L

                {82, 0x7fc0},//MDR_MOTER_ERROR_R

                {90, 0xffff},//MODULE_CONFIG_L
                {96, 0xffff},//MODULE_POSITION
                {106, 0xffff},//SENSOR_ARRIVED_L
                {108, 0xffff},//SENSOR_JAM_L

                {170, 0xffff},//MODULE_CONFIG_R
                {186, 0xffff},//SENSOR_ARRIVED_R

                {188, 0xffff},//SENSOR_JAM_R
                {488, 0xffff},//DEBOUNCE_COUNT[0]
                {489, 0xffff},//DEBOUNCE_COUNT[1]
            };

            /// <summary>
            /// Marks the module as failed and zeroes its register copy, so the next successful Read
            /// compares against zeros. It returns false so ReadReg can return it directly.
            /// </summary>
            bool SetError(VisualModule vm, string errMsg)
            {
                vm.readStruct.stateToplogy = StateTopology.ST_READNG_ERR;
                vm.readStruct.colorToUpdate = colorProblem;
                vm.readStruct.bRealTimeErrorToUpdate = true;
                vm.readStruct.tooltipText = errMsg;
                Array.Clear(vm.readStruct.pVAL, 0, vm.readStruct.pVAL.Length);
                try
                {
                    vm.bInvalidate = true;
                    // Exceptions from Invoke are caught and ignored, so a failed repaint request
                    // does not end the polling thread.
                    tabControl.Invoke(new Action(() => { vm.Invalidate(); }));
                }
                catch (Exception)
                {

                }

                return false;
            }

            /// <summary>
            /// One full poll of a module: Modbus registers first, then two telnet queries, then
            /// tooltip text and colors; any failure goes through SetError and stops the rest.
            /// </summary>
            private bool ReadReg(VisualModule vm)
            {
                // readStruct is created on the first poll; until then painting uses the black
                // frame and no tooltip detail.
                if (vm.readStruct == null) vm.readStruct = new ReadStruct();

                vm.readStruct.stateToplogy = StateTopology.ST_READNG;

                modbus m2 = null;
                try
                {                                        
                    // A new connection on port 502 is made on every pass and closed when the reads
                    // are done.
                    m2 = new modbus(vm.node.csIP, 502);
                    if (!m2.connected)
                    {
                        m2.ConnectSync(vm.node.csIP, 502);
                        if (!m2.connected) return SetError(vm, "\nCan not CONNECT");
                    }

                    vm.readStruct.SetColorNoProblem();
                    // The five reads cover registers 18–36, 58, 82–108, 170–188 and 488–497; every
                    // field extracted below lies in these ranges, so the two must change together.
                    Read(ref vm.readStruct.pVAL,m2, 18, 19, ref vm.readStruct.UpdateScreen);
                    Thread.Sleep(10);
                    Read(ref vm.readStruct.pVAL, m2, 58, 1, ref vm.readStruct.UpdateScreen);
                    Thread.Sleep(10);
                    Read(ref vm.readStruct.pVAL, m2, 82, 27, ref vm.readStruct.UpdateScreen);
                    Thread.Sleep(10);
                    Read(ref vm.readStruct.pVAL, m2, 170, 19, ref vm.readStruct.UpdateScreen);
                    Thread.Sleep(10);
                    Read(ref vm.readStruct.pVAL, m2, 488, 10, ref vm.readStruct.UpdateScreen);
                    Thread.Sleep(10);

                    #region Read MDR stuff         
                    vm.readStruct.moduleType = vm.readStruct.pVAL[18];
                    vm.readStruct.sensErr = new UInt16[] { vm.readStruct.pVAL[35], vm.readStruct.pVAL[36] };
                    vm.readStruct.mtrErrL = vm.readStruct.pVAL[58];
                    vm.readStruct.mtrErrR = vm.readStruct.pVAL[82];

                    // For moduleType 2 bit 11 (mask 0xF7FF) is cleared in both motor error words
                    // before they are used.
                    if (vm.readStruct.moduleType == 2)
                    {
                        vm.readStruct.mtrErrL = (UInt16)(vm.readStruct.mtrErrL & 0xF7FF);//14 7 test
                        vm.readStruct.mtrErrR = (UInt16)(vm.readStruct.mtrErrR & 0xF7FF);
                    }
                    vm.readStruct.moduleCFGL = vm.readStruct.pVAL[90];
                    vm.readStruct.moduleCFGR = vm.readStruct.pVAL[170];
                    vm.readStruct.sensorArrivedL = vm.readStruct.pVAL[106];
                    vm.readStruct.sensorArrivedR = vm.readStruct.pVAL[186];
                    vm.readStruct.sensorJamL = vm.readStruct.pVAL[108];
                    vm.readStruct.sensorJamR = vm.readStruct.pVAL[188];
                    vm.readStruct.modulePosition = vm.readStruct.pVAL[96];
                    vm.readStruct.debounceCount = new UInt16[] { vm.readStruct.pVAL[488], vm.readStruct.pVAL[489] };

                    vm.readStruct.Pin2 = vm.readStruct.pVAL[497];

                    if ((vm.node.disPingData.bHW_SubType & 0xF0) == 0x90)//IO-AI16
                    {
                        // These two reads get no retry or length check, unlike Read.
                        vm.readStruct.mtrInfoL = m2.ReadHoldingRegister(10000, 20);
                        Thread.Sleep(10);
                        vm.readStruct.mtrInfoR = m2.ReadHoldingRegister(10100, 20);
                    }

                    m2.disconnect();

                    #endregion

                }
                catch (Exception ex)
                {
                    if (m2 != null) m2.disconnect();
                    // An exception message containing "Disposed" ends the poll with false and
                    // leaves the module's error state as it was.
                    if (ex.Message.Contains("Disposed"))
                    {
                        return false;
                    }
                    return SetError(vm, "\nError in Modbus Read");           
                }

                modbus m3 = null;
                try
                {
                    #region Read Telnet
                    Thread.Sleep(10);
                    // A second connection on port 23; the replies to "1" and "2" are later shown
                    // as the left and right Ethernet port lines.
                    m3 = new modbus(vm.node.csIP, 23);
                    if (!m3.connected)
                    {
                        m3.ConnectSync(vm.node.csIP, 23);
                        if (!m3.connected) return SetError(vm, "\nCan not Telnet CONNECT");
                    }

                    vm.readStruct.pt1 = m3.Telnet(System.Text.Encoding.ASCII.GetBytes("1"));
                    vm.readStruct.pt2 = m3.Telnet(System.Text.Encoding.ASCII.GetBytes("2"));

                    m3.disconnect();

                    #endregion Read Telnet

                }
                catch (Exception ex)
                {
                    if (m3 != null) m3.disconnect();
                    if (ex.Message.Contains("Disposed"))
                    {
                        return false;
                    }
                    return SetError(vm, "\nError in Telnet Read");
                }

                // Reached only when both the Modbus and telnet phases succeeded.
                vm.readStruct.bRealTimeError = false;

                // Subtypes with high nibble 0x20 or 0xC0 get no detail text; the rest get jam,
                // motor, port and sensor sections.
                if ((vm.node.disPingData.bHW_SubType & 0xF0) == 0x20 || (vm.node.disPingData.bHW_SubType & 0xF0) == 0xC0)
                {
                    vm.readStruct.tooltipText = "\n ";
                }
                else
                {
                    vm.readStruct.tooltipText = vm.readStruct.GetJamErr();

                    // Subtype 4 swaps the config words: moduleCFGL 0 and moduleCFGR 1 give left
                    // presence 1 and right presence 0.
                    UInt16 sensor_presence_L = (vm.node.disPingData.bHW_SubType & 0xFF) == 4 ? vm.readStruct.moduleCFGR : vm.readStruct.moduleCFGL;
                    UInt16 sensor_presence_R = (vm.node.disPingData.bHW_SubType & 0xFF) == 4 ? vm.readStruct.moduleCFGL : vm.readStruct.moduleCFGR;

                    // The left section also appears for moduleType 2 or when the right presence
                    // value is exactly 4; the right section below mirrors this.
                    if (sensor_presence_L > 0 || vm.readStruct.moduleType == 2 || sensor_presence_R == 4)
                    {
                        vm.readStruct.tooltipText += "•Left MDR:" + vm.readStruct.GetModuleErrs(vm.node.disPingData.bHW_SubType, true);
                        vm.readStruct.tooltipText += "\n" + vm.readStruct.GetModbusString(vm.readStruct.mtrInfoL);
                    }

                    vm.readStruct.tooltipText += vm.readStruct.GetTelnetString("Left Ethernet Port: ", vm.readStruct.pt1);

                    // With modulePosition 0 the left section uses the left arrival word; any other
                    // position swaps the two.
                    if (sensor_presence_L > 0 || vm.readStruct.moduleType == 2)
                    {
                        vm.readStruct.tooltipText += vm.readStruct.GetSensorDebaunceString(vm.readStruct.modulePosition == 0 ? vm.readStruct.sensorArrivedL : vm.readStruct.sensorArrivedR, 0);
                    }

                    if (sensor_presence_R > 0 || vm.readStruct.moduleType == 2 || sensor_presence_L == 4)
                    {
                        vm.readStruct.tooltipText += "\n•Right MDR:" + vm.readStruct.GetModuleErrs(vm.node.disPingData.bHW_SubType, false);
                        vm.readStruct.tooltipText += "\n" + vm.readStruct.GetModbusString(vm.readStruct.mtrInfoR);
                    }

                    vm.readStruct.tooltipText += vm.readStruct.GetTelnetString("Right Ethernet Port: ", vm.readStruct.pt2);

                    if (sensor_presence_R > 0 || vm.readStruct.moduleType == 2)
                    {
                        vm.readStruct.tooltipText += vm.readStruct.GetSensorDebaunceString(vm.readStruct.modulePosition == 0 ? vm.readStruct.sensorArrivedR : vm.readStruct.sensorArrivedL, 1);
                    }
                }
                try
                {
                    // Compares the shown color and error flag with the values for this pass before
                    // copying them over.
                    bool UpdateColor = vm.readStruct.colorToUpdate != vm.readStruct.colorTemp || vm.readStruct.bRealTimeErrorToUpdate != vm.readStruct.bRealTimeError;

                    vm.readStruct.bRealTimeErrorToUpdate = vm.readStruct.bRealTimeError;
                    vm.readStruct.colorToUpdate = vm.readStruct.colorTemp;

                    // A repaint needs both a masked register change and a color or error change;
                    // otherwise UpdateScreen stays true and a later color change triggers it.
                    if (vm.readStruct.UpdateScreen)
                    {
                        //temporary workinground colors... problem in screen_update()
                        if (UpdateColor)
                        {
                            vm.readStruct.UpdateScreen = false;

                            tabControl.Invoke(new Action(() =>
                            {
                                vm.bInvalidate = true;
                                vm.Invalidate();
                            }));
                        }
                    }
                }
                catch (Exception)
                {

                    // Invoke failures are swallowed, and the poll still counts as successful.
                    return true;
                }

                return true;
            }
        }   
}
