/*
 * Builds and drives a WPF updater window that checks, repairs and launches a game installed under
 * the folder GameTargets.GameRoot derives from the executable's base directory. The constructor
 * builds the whole UI in code. On load, Initialize creates the shared HttpClient, the Engine and a
 * lock lease, and wires engine callbacks that marshal progress onto the dispatcher. Check, Play
 * and ConfigureGame are the long operations: each sets running, disables the action buttons and
 * re-enables them in finally. A window close requested mid-operation is deferred until that
 * finally calls Close.
 */
using System; using System.ComponentModel; using System.Diagnostics; using System.Globalization; using System.IO; using System.Net.Http; using System.Runtime.InteropServices; using System.Text; using System.Security.Cryptography; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Documents; using System.Windows.Media; using System.Windows.Media.Animation; using System.Windows.Media.Imaging; using System.Windows.Threading; using System.Xml; using System.Xml.Linq;
namespace CalveTia;
public sealed class Launcher:Window{
 /// <summary>
 /// wind is a non-interactive canvas that holds the 18 leaf shapes, and the 40 ms timer redraws
 /// them. root is resolved once from the process base directory, and later paths are built from it
 /// through Paths.Safe. gameExecutable and gameExecutable64 keep these defaults until Server reads
 /// run_path and run_path_x64 from the config.
 /// </summary>
 readonly Canvas wind=new(){IsHitTestVisible=false,ClipToBounds=true}; readonly DispatcherTimer animation=new(){Interval=TimeSpan.FromMilliseconds(40)}; readonly System.Windows.Shapes.Path[] leaves=new System.Windows.Shapes.Path[18]; Button motion=null!; double time; readonly string root=GameTargets.GameRoot(AppDomain.CurrentDomain.BaseDirectory); string gameExecutable="metin2client.exe",gameExecutable64="x64/metin2client.exe"; const string ArchitecturePreference="x86";
 const string CopyErrorLabel="Hata ayrıntılarını kopyala"; const string VisualCppX64Url="https://aka.ms/vc14/vc_redist.x64.exe";
 readonly ComboBox architecture=new(){FontSize=12, SelectedIndex=0};
 readonly TextBlock status=new(){Text="Güncellemeleri kontrol ederek başlayabilirsin.",TextWrapping=TextWrapping.Wrap,FontSize=16},detail=new(){TextWrapping=TextWrapping.Wrap,FontSize=12,Foreground=Brushes.LightSlateGray,Margin=new(0,12,0,16)};
 readonly ProgressBar bar=new(){Maximum=100},overall=new(){Maximum=100};
 readonly TextBlock transferLabel=new(){Text="Mevcut işlem",FontSize=11,Foreground=Skin.Gold,TextTrimming=TextTrimming.CharacterEllipsis},overallLabel=new(){Text="Genel durum",FontSize=11,Foreground=Skin.Gold,TextTrimming=TextTrimming.CharacterEllipsis};
 readonly Button diagnostics=new(){Content="Hata ayrıntıları",Visibility=Visibility.Collapsed}; readonly TextBlock releaseNotes=new(){Text="Güncelleme kontrolünden sonra yayın notları burada görünecek.",TextWrapping=TextWrapping.Wrap,Foreground=Skin.Gold,FontSize=12,Margin=new(12)};
 readonly TextBlock notesHeading=new(){Text="GÜNCELLEME NOTLARI",Foreground=Brushes.Bisque,FontSize=15,FontWeight=FontWeights.SemiBold,Margin=new(12,10,12,0)};
 /// <summary>
 /// lastError holds the last recorded exception text with its UTC timestamp. An empty string means
 /// nothing has been recorded, which keeps the copy button in the information dialog disabled.
 /// </summary>
 readonly Button notesTab=new(){Content="Güncelleme notları"}, updateTab=new(){Content="Güncelleme durumu"}, helpTab=new(){Content="Hatalar ve çözümler"}, copyHelpError=new(){Content="Hata ayrıntılarını kopyala",IsEnabled=false},notesLink=new(){Content="Güncelleme Notları"}; string lastError="";
/// <summary>
/// notesAddress stays null until ConfigureLinks finds a valid http or https notes_url. The three
/// ScrollViewers are assigned in BuildWindow before SelectPage first runs.
/// </summary>
Uri? notesAddress; ScrollViewer updateView=null!,notesView=null!,helpView=null!;
 /// <summary>
 /// links maps shortcut keys to their buttons and is filled once while building. destinations maps
 /// the same keys to validated addresses and is cleared and rebuilt every time the config is read.
 /// activePhase mirrors the engine's latest phase, so the Closing handler can tell whether an
 /// install is underway.
 /// </summary>
 string activePhase="check"; readonly TextBlock versionLabel=new(){Text="GÜNCELLEYİCİ",Foreground=Skin.Gold,FontSize=10}; readonly System.Collections.Generic.Dictionary<string,Button> links=new(); readonly System.Collections.Generic.Dictionary<string,Uri> destinations=new();
 readonly Button update=new(){Content="Güncellemeyi kontrol et",Padding=new(20,12,20,12),Margin=new(0,0,12,0)},repair=new(){Content="Dosyaları Kontrol Et / Onar",ToolTip="Yayındaki dosyaların tamamını tarar; eksik veya bozuk dosyaları onarır."},play=new(){Content="Oyunu başlat",Padding=new(20,12,20,12),IsEnabled=false},cancel=new(){Content="İndirmeyi durdur",Padding=new(10),Margin=new(0,12,0,0),IsEnabled=false};
 /// <summary>
 /// Check and Play increment operation, and engine callbacks capture its value so updates from an
 /// earlier run are dropped. running blocks overlapping operations, filesReady gates the play
 /// button, and closing asks the current operation's finally block to close the window.
 /// lastProgress and lastTransfer are throttle timestamps. lease holds the engine lock until
 /// Closed, or until a self-update releases it.
 /// </summary>
 int operation; DateTime lastTransfer; Engine? engine; GardaniaPatch? guardPatch; Catalog? catalog; HttpClient? http; CancellationTokenSource? cancellation; FileStream? lease; bool running, filesReady, closing; DateTime lastProgress;
 /// <summary>
 /// Creates a flat button, routes its Click to the given action and appends it to parent. Callers
 /// use the returned button only for extra styling or docking.
 /// </summary>
 static Button Btn(Panel parent,string label,Action click){Button b=new(){Content=label,FontSize=14,Foreground=Brushes.Bisque,Background=Brushes.Transparent,BorderBrush=Brushes.DarkGoldenrod,BorderThickness=new(0),Margin=new(3),Padding=new(12,8,12,8),Cursor=System.Windows.Input.Cursors.Hand,VerticalAlignment=VerticalAlignment.Center};b.Click+=(_,_)=>click();parent.Children.Add(b);return b;}
 /// <summary>
 /// Lays out a tab bar at the top and an action bar at the bottom. Between them is a scene grid
 /// that stacks the cropped background, a fade, the leaf canvas and the three page views in one
 /// cell. This must run before anything touches motion or the page views, since those fields start
 /// null.
 /// </summary>
 void BuildWindow() {
  const double projectWidth=1020;
  // Each size is clamped to the work area. On a 1366 by 728 work area the window opens at 1020 by
  // 660; on an 800 wide work area it opens 800 wide, and MinWidth becomes min(810,800), which is
  // also 800.
  Width=Math.Min(projectWidth,SystemParameters.WorkArea.Width);Height=Math.Min(660,SystemParameters.WorkArea.Height);MinWidth=Math.Min(810,Width);MinHeight=Math.Min(530,Height);WindowStartupLocation=WindowStartupLocation.CenterScreen;
 Background=new SolidColorBrush(Color.FromRgb(25,24,23));Foreground=Brushes.Bisque;DockPanel shell=new();Content=shell;FontFamily=new("Segoe UI");
 StackPanel top=new(){Orientation=Orientation.Horizontal,Margin=new(26,0,0,0),Height=66};DockPanel.SetDock(top,Dock.Top);shell.Children.Add(top);
 Image logoImage=new(){Width=145,Height=56,Margin=new(0,0,28,0),Stretch=Stretch.Uniform};
 top.Children.Add(logoImage);
 foreach(var tab in new[]{updateTab,notesTab,helpTab}){top.Children.Add(tab);tab.FontFamily=new("Segoe UI");tab.FontSize=15;tab.Padding=new(8);tab.Margin=new(4,0,4,0);tab.VerticalAlignment=VerticalAlignment.Center;}
 DockPanel last=new(){Height=44,Margin=new(16,0,16,0),LastChildFill=false};DockPanel.SetDock(last,Dock.Bottom);shell.Children.Add(last);
 foreach(var b in new[]{update,repair,cancel}){last.Children.Add(b);b.Padding=new(8,5,8,5);b.Margin=new(2);b.VerticalAlignment=VerticalAlignment.Center;}
 StackPanel side=new(){Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center,Margin=new(8,0,0,0)};last.Children.Add(side);DockPanel.SetDock(side,Dock.Right);
 // Each shortcut shows the image shortcut_ plus its key. The settings button is always enabled and
 // runs ConfigureGame. The other keys start disabled and are registered in links, so
 // ConfigureLinks can enable them once the config supplies a valid address.
 foreach(var key in new[]{"settings","homepage","discord"}){
  string label=key=="settings"?"Oyun ayarları":key=="homepage"?"Site":"Discord";
  Button s=new(){Width=34,Height=31,Margin=new(2,0,2,0),Padding=new(4),Background=Brushes.Transparent,Foreground=Brushes.Wheat,BorderThickness=new(0),Cursor=System.Windows.Input.Cursors.Hand,ToolTip=label};AutomationProperties.SetName(s,label);
  Skin.TextButton(s);s.Width=38;s.Height=34;s.Padding=new(4);s.Margin=new(2,0,2,0);s.Background=new SolidColorBrush(Color.FromRgb(31,32,38));s.Content=new Image{Source=Skin.Image("shortcut_"+key),Width=24,Height=24,Stretch=Stretch.Uniform};side.Children.Add(s);
  if(key=="settings"){s.Click+=async(_,_)=>await ConfigureGame();continue;}
  // The destination is looked up at click time, so a later config read takes effect without
  // rewiring the handler.
  links.Add(key,s);s.IsEnabled=false;s.Click+=(_,_)=>{if(destinations.TryGetValue(key,out Uri? d))OpenWeb(d);};
 }
 // Docked right, this button toggles the leaf animation. Animate sets its symbol and tooltip,
 // first at the end of BuildWindow.
 motion=Btn(last,"Ⅱ",()=>Animate(!animation.IsEnabled));DockPanel.SetDock(motion,Dock.Right);
 Grid scene=new(){ClipToBounds=true};shell.Children.Add(scene);
 // crop takes fractions of the bitmap's pixel size and truncates them to whole pixels. For a 2000
 // by 1000 bitmap, (.401,.092,.599,.718) gives a rectangle at 802,92 sized 1198 by 718.
 var bitmap=Skin.Image("v7_scene");Func<double,double,double,double,CroppedBitmap> crop=(l,u,w,h)=>new(bitmap,new((int)(bitmap.PixelWidth*l),(int)(bitmap.PixelHeight*u),(int)(bitmap.PixelWidth*w),(int)(bitmap.PixelHeight*h)));
 logoImage.Source=Skin.Image("v7_logo");
 var background=new Image{Source=crop(.401,.092,.599,.718),Stretch=Stretch.UniformToFill};scene.Children.Add(background);
 // The horizontal fade is nearly opaque at the left edge, 227 alpha at 32 percent and transparent
 // from 78 percent. This darkens the side where the content column sits over the picture.
 LinearGradientBrush fade=new();fade.StartPoint=new(0,0);fade.EndPoint=new(1,0);fade.GradientStops.Add(new GradientStop(Color.FromRgb(23,22,23),0));fade.GradientStops.Add(new GradientStop(Color.FromArgb(227,23,22,23),.32));fade.GradientStops.Add(new GradientStop(Colors.Transparent,.78));scene.Children.Add(new System.Windows.Controls.Border{Background=fade});
 scene.Children.Add(wind);
 // The outline is centred near the origin, so Draw's scale and rotation act around the leaf itself
 // before the translation places it.
 var geometry=Geometry.Parse("M0,9 L-8,5 -7,2 -13,-2 -9,-3 -12,-8 -5,-5 -5,-10 -2,-6 0,-15 3,-7 6,-10 5,-4 12,-8 9,-2 14,-3 8,3 2,6 0,11 Z");
 for(int i=0;i<leaves.Length;i++){
  // Each leaf gets its own MatrixTransform because Draw writes a separate matrix for every leaf on
  // each tick; a shared transform would move them all together.
  leaves[i]=new(){Data=geometry,Fill=new LinearGradientBrush(Colors.Peru,Colors.DarkRed,55),RenderTransform=new MatrixTransform()};wind.Children.Add(leaves[i]);
 }
 StackPanel content=new(){Width=385,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center,Margin=new(30,12,0,12)};
 status.FontFamily=new("Sitka Display, Georgia");status.FontSize=33;status.Foreground=Brushes.FloralWhite;
 detail.FontSize=15;detail.Foreground=Brushes.Wheat;
 content.Children.Add(versionLabel);content.Children.Add(status);content.Children.Add(detail);
 play.Padding=new(24,10,24,10);play.FontSize=18;play.Foreground=Brushes.Black;play.Background=Brushes.BurlyWood;play.HorizontalAlignment=HorizontalAlignment.Left;
 content.Children.Add(play);
 content.Children.Add(transferLabel);content.Children.Add(bar);content.Children.Add(overallLabel);content.Children.Add(overall);
 // bar follows the current step through engine.Progress; overall follows the whole run through
 // engine.Transfer and engine.Phase.
 bar.Height=overall.Height=5;transferLabel.Margin=overallLabel.Margin=new(0,7,0,2);
 content.Children.Add(diagnostics);
 diagnostics.Click+=(_,_)=>ShowInformation();
 WrapPanel guardActions=new();
 Btn(guardActions,"Microsoft Visual C++ x64 paketini indir",()=>OpenWeb(new("https://download.visualstudio.microsoft.com/download/pr/78d061c5-9ef3-42ab-98ed-3309d1095dc4/9C02C9ED120F671B900E6B9471D890E3B2414117A7E53F4AE2E855466FA2B7C9/VC_redist.x64.exe")));
 guardActions.Children.Add(copyHelpError);copyHelpError.Click+=(_,_)=>CopyError(copyHelpError);
 // notesLink stays collapsed until ConfigureLinks finds a valid notes address.
 notesLink.Content="Notları sitede aç";notesLink.Visibility=Visibility.Collapsed;notesLink.Click+=(_,_)=>{if(notesAddress is not null)OpenWeb(notesAddress);};
 updateView=new(){Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
 // All three views share the scene cell on top of the background; SelectPage keeps exactly one
 // visible.
 notesView=new(){Content=ArticlePage(),VerticalScrollBarVisibility=ScrollBarVisibility.Disabled};
 helpView=new(){Content=HelpPage(guardActions),VerticalScrollBarVisibility=ScrollBarVisibility.Disabled};
 scene.Children.Add(updateView);scene.Children.Add(notesView);scene.Children.Add(helpView);
 updateTab.Click+=(_,_)=>SelectPage(LauncherPage.Update);notesTab.Click+=(_,_)=>SelectPage(LauncherPage.Notes);helpTab.Click+=(_,_)=>SelectPage(LauncherPage.Help);
 SelectPage(LauncherPage.Update);
 // The timer starts only when the system has client-area animation enabled, and it is stopped on
 // Closed so Draw never runs after the window is gone.
 animation.Tick+=(_,_)=>Draw();Animate(SystemParameters.ClientAreaAnimation);Closed+=(_,_)=>animation.Stop();
}
 /// <summary>
 /// Opens the address with the shell's default handler. A failure is recorded and the information
 /// dialog is shown, so it does not go unnoticed.
 /// </summary>
 void OpenWeb(Uri uri){try{Process.Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});}catch(Exception ex){RecordError(ex);ShowInformation();}}
 enum LauncherPage{Update,Notes,Help}
 /// <summary>
 /// Builds the offline troubleshooting page. Each entry holds a title, search keywords and body
 /// text, and the search box matches against all three. The guardActions panel is embedded only in
 /// the first entry's body.
 /// </summary>
 FrameworkElement HelpPage(Panel guardActions){
  DockPanel shell=new(){Margin=new(30,20,30,16),MaxWidth=800};StackPanel header=new();DockPanel.SetDock(header,Dock.Top);shell.Children.Add(header);
  TextBox search=new(){FontSize=17,Padding=new(12,8,12,8),Foreground=Brushes.WhiteSmoke,Background=new SolidColorBrush(Color.FromRgb(43,41,39)),BorderBrush=Brushes.Gray,Margin=new(0,4,0,12)};header.Children.Add(new Label{Content="_Sorun veya hata kodu ara",Target=search,Foreground=Brushes.Wheat,FontSize=18});header.Children.Add(search);
  StackPanel list=new();shell.Children.Add(new ScrollViewer{Content=list,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  string[][] entries={new[]{"Guard başlatılamadı (Hata 126)","32 bit x86 64 bit x64 Microsoft Visual C++ LoadLibraryExW güvenlik","Güncellemeyi kontrol et ve oyunu tekrar aç. Hata devam ederse sistem klasöründeki syserr.txt dosyasının son satırını desteğe ilet. Aşağıdaki Microsoft paketi 64 bit uygulamalar içindir."},new[]{"Başlatıcı zaten açık (dosya kilitli)","lock kilit başka bir işlem erişemiyor","Alt + Tab ile açık Solrovia penceresine dön. İkinci pencere hata verdiyse onu kapatıp ilk pencereden devam et."},new[]{"Oyun dosyası eksik veya bozuk","eksik dosya pack onar indirme","Oyunu kapatıp dosya onarımını başlat. Kontrol tamamlandığında oyunu yeniden aç."}};
  var rows=new Expander[entries.Length];
  for(int i=0;i<entries.Length;i++){
   StackPanel body=new(){Margin=new(26,5,10,10)};body.Children.Add(new TextBlock{Text=entries[i][2],TextWrapping=TextWrapping.Wrap,FontSize=16,Foreground=Brushes.Gainsboro});
   if(i==0)body.Children.Add(guardActions);
   // This extra repair button raises Click on the main repair button so both share one code path.
   // Its IsEnabled is bound to that button's, so it is disabled whenever an operation has disabled
   // repair.
   if(i==2){Button repair=Btn(body,"Dosya onarımını başlat",()=>this.repair.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));repair.SetBinding(IsEnabledProperty,new Binding("IsEnabled"){Source=this.repair});repair.HorizontalAlignment=HorizontalAlignment.Left;}
   Expander row=new(){Header=entries[i][0],Content=body,Foreground=Brushes.WhiteSmoke,FontSize=17,Padding=new(10),Margin=new(0,0,0,5),Background=new SolidColorBrush(Color.FromRgb(39,37,35))};rows[i]=row;list.Children.Add(row);
   // Expanding one row collapses every other row. The null check matters because rows is filled as
   // the loop runs.
   row.Expanded+=(_,_)=>{foreach(var other in rows)if(other is not null&&other!=row)other.IsExpanded=false;};
  }
  TextBlock empty=new(){Text="Eşleşen çözüm bulunamadı. Başka bir kelime veya hata kodu dene.",Visibility=Visibility.Collapsed,Foreground=Brushes.Tan};list.Children.Add(empty);
  // Turkish culture rules handle the dotted and dotless i in case-insensitive matching.
  // IgnoreNonSpace also makes accented letters match their plain forms.
  var compare=CultureInfo.GetCultureInfo("tr-TR").CompareInfo;
  // Every space-separated word must occur somewhere in an entry's joined title, keywords and body.
  // Searching "126 x64" keeps only the first entry, and because exactly one row matches it is
  // expanded. Empty text yields no words, so all three rows show, none expands and the empty
  // message stays hidden.
  search.TextChanged+=(_,_)=>{int count=0,match=-1;var words=search.Text.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);for(int i=0;i<rows.Length;i++){string text=string.Join(" ",entries[i]);bool ok=true;foreach(var word in words)if(compare.IndexOf(text,word,CompareOptions.IgnoreCase|CompareOptions.IgnoreNonSpace)<0){ok=false;break;}rows[i].Visibility=ok?Visibility.Visible:Visibility.Collapsed;rows[i].IsExpanded=false;if(ok){count++;match=i;}}if(count==1)rows[match].IsExpanded=true;empty.Visibility=count==0?Visibility.Visible:Visibility.Collapsed;};
  return new System.Windows.Controls.Border{Child=shell,Background=new SolidColorBrush(Color.FromArgb(246,24,23,22))};
 }
 /// <summary>
 /// Builds a two-column page: the left side shows a cover image over a reader, and the right side
 /// lists a release-notes button plus five fixed articles. The reader switches between the
 /// release-notes blocks, whose text Check fills in, and the article version, title and description
 /// blocks.
 /// </summary>
 FrameworkElement ArticlePage(){
  string[][] articles={new[]{"3.0.0.52","Güncellemelerde hızlı kontrol","Başlatıcı, daha önce doğruladığı dosyaların kayıtlarını kullanır. Yalnızca eksik veya değişmiş oyun dosyalarını indirir."},new[]{"3.0.0.52","Tam dosya onarımı","Dosyaları onar düğmesi oyun dosyalarını baştan sona tarar. Bozuk dosyalar bulunursa doğru sürümleri indirilir."},new[]{"3.0.0.51","Çevrimdışı yardım","Hatalar ve çözümler sekmesini internet bağlantısı olmadan açabilir, bilinen hataların çözüm adımlarını okuyabilirsin."},new[]{"3.0.0.51","64 bit Guard için yardım","Guard hatası 126 için Microsoft Visual C++ x64 indirme bağlantısı yardım sekmesine eklendi."},new[]{"3.0.0.51","Hata ayrıntılarını kopyalama","Başlatıcının kaydettiği hata metnini tek düğmeyle kopyalayıp destek ekibiyle paylaşabilirsin."}};
  Grid root=new(){Margin=new(24,18,24,18)};root.ColumnDefinitions.Add(new(){Width=new GridLength(1.15,GridUnitType.Star)});root.ColumnDefinitions.Add(new());
  Grid left=new(){Background=new SolidColorBrush(Color.FromRgb(27,25,24)),Margin=new(0,0,12,0)};left.RowDefinitions.Add(new(){Height=new GridLength(.85,GridUnitType.Star)});left.RowDefinitions.Add(new(){Height=new GridLength(1.15,GridUnitType.Star)});
  // The strip is cut into five horizontal bands using integer division. For a height of 1003 the
  // boundaries fall at 0, 200, 401, 601, 802 and 1003, so the bands always cover the full height
  // without gaps.
  var strip=Skin.Image("v7_news");var covers=new ImageSource[5];for(int i=0;i<covers.Length;i++){int top=i*strip.PixelHeight/covers.Length,bottom=(i+1)*strip.PixelHeight/covers.Length;covers[i]=new CroppedBitmap(strip,new Int32Rect(0,top,strip.PixelWidth,bottom-top));}
  var cover=new Image{Stretch=Stretch.UniformToFill,ClipToBounds=true};root.Children.Add(left);left.Children.Add(cover);
  StackPanel reader=new(){Margin=new(18,14,18,14)};var text=new ScrollViewer{Content=reader,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Grid.SetRow(text,1);left.Children.Add(text);
  TextBlock version=new(){Foreground=Brushes.Tan,FontSize=13};reader.Children.Add(version);
  TextBlock title=new(){FontFamily=new("Sitka Display, Georgia"),FontSize=27,TextWrapping=TextWrapping.Wrap,Margin=new(0,6,0,7)};reader.Children.Add(title);
  TextBlock description=new(){FontSize=15,Foreground=Brushes.Gainsboro,TextWrapping=TextWrapping.Wrap};reader.Children.Add(description);
  StackPanel nav=new();var navScroll=new ScrollViewer{Content=nav,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Grid.SetColumn(navScroll,1);root.Children.Add(navScroll);
  // The notes view uses the first cover, hides the article blocks, shows the shared notes heading
  // and text, and scrolls the reader back to the top.
  reader.Children.Add(notesHeading);reader.Children.Add(releaseNotes);reader.Children.Add(notesLink);var notes=Btn(nav,"Güncel yayın notları",()=>{cover.Source=covers[0];version.Visibility=title.Visibility=description.Visibility=Visibility.Collapsed;notesHeading.Visibility=releaseNotes.Visibility=Visibility.Visible;text.ScrollToTop();});
  // select shows one article and draws a BurlyWood left border on its nav button only, clearing
  // the border on the others.
  var buttons=new Button[articles.Length];Action<int> select=index=>{notesHeading.Visibility=releaseNotes.Visibility=Visibility.Collapsed;version.Visibility=title.Visibility=description.Visibility=Visibility.Visible;cover.Source=covers[index];version.Text="DORTADOR   /   "+articles[index][0];title.Text=articles[index][1];description.Text=articles[index][2];text.ScrollToTop();for(int i=0;i<buttons.Length;i++)buttons[i].BorderBrush=i==index?Brushes.BurlyWood:Brushes.Transparent;};
  for(int i=0;i<articles.Length;i++){int index=i;Button item=Btn(nav,"",()=>select(index));buttons[i]=item;item.HorizontalContentAlignment=HorizontalAlignment.Stretch;item.BorderThickness=new(3,0,0,0);item.Margin=new(0,0,0,5);item.Background=new SolidColorBrush(Color.FromRgb(36,32,30));item.Padding=new(13,10,12,10);StackPanel s=new();s.Children.Add(new TextBlock{Text="DORTADOR   /   "+articles[i][0],Foreground=Brushes.Tan,FontSize=12});s.Children.Add(new TextBlock{Text=articles[i][1],TextWrapping=TextWrapping.Wrap,FontSize=16,FontWeight=FontWeights.SemiBold,Margin=new(0,3,0,0)});item.Content=s;}
  // Raising Click here makes the release notes the view shown when the page first appears.
  notes.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
  return new System.Windows.Controls.Border{Child=root,Background=new SolidColorBrush(Color.FromArgb(243,19,18,18))};
 }
 /// <summary>
 /// Starts or stops the timer and keeps the button's symbol, tooltip and automation name in step
 /// with the new state.
 /// </summary>
 void Animate(bool on){if(on)animation.Start();else animation.Stop();motion.Content=on?"Ⅱ":"▷";motion.ToolTip=on?"Yaprakları durdur":"Yaprakları hareket ettir";AutomationProperties.SetName(motion,(string)motion.ToolTip);} 
 /// <summary>
 /// time grows by .04 per tick, and each leaf's phase p advances at 1/(9+i%7) of that, wrapping at
 /// 1. p moves a leaf down the full canvas height and about 38 percent of its width leftward.
 /// Opacity ramps over the first and last twelfth of p: at p=.04 it is .48. The horizontal scale
 /// follows |cos| of rot, giving a flipping look.
 /// </summary>
 void Draw(){time+=.04;for(int i=0;i<leaves.Length;i++){double p=(i*.618+time/(9+i%7))%1,rot=time*.8+i,size=.28+.09*(i%6);var m=Matrix.Identity;m.Scale(size*(.25+.75*Math.Abs(Math.Cos(rot))),size);m.Rotate(35*Math.Sin(rot)+p*135);m.Translate(wind.ActualWidth*(.78+.21*(i*.37%1)-p*.38)+15*Math.Sin(rot),wind.ActualHeight*p);((MatrixTransform)leaves[i].RenderTransform).Matrix=m;leaves[i].Opacity=Math.Min(1,Math.Min(p,1-p)*12);}}
 /// <summary>
 /// Returns null for null input, text longer than 2048 characters, relative or unparsable
 /// addresses, schemes other than http and https, and addresses carrying user info; otherwise it
 /// returns the parsed Uri.
 /// </summary>
 public static Uri? WebAddress(string? text)=>text is null||text.Length>2048||!Uri.TryCreate(text,UriKind.Absolute,out var uri)||(uri.Scheme!=Uri.UriSchemeHttps&&uri.Scheme!=Uri.UriSchemeHttp)||uri.UserInfo!=""?null:uri;
 void SelectPage(LauncherPage page){SetPage(updateTab,updateView,page==LauncherPage.Update);SetPage(notesTab,notesView,page==LauncherPage.Notes);SetPage(helpTab,helpView,page==LauncherPage.Help);}
 /// <summary>
 /// The selected tab gets a 2 pixel BurlyWood bottom border, bold text and Bisque foreground; the
 /// others get no border and gold text.
 /// </summary>
 static void SetPage(Button tab,ScrollViewer view,bool selected){view.Visibility=selected?Visibility.Visible:Visibility.Collapsed;tab.BorderThickness=new(0,0,0,selected?2:0);tab.Background=Brushes.Transparent;tab.FontWeight=selected?FontWeights.Bold:FontWeights.Normal;tab.BorderBrush=selected?Brushes.BurlyWood:Brushes.DimGray;tab.Foreground=selected?Brushes.Bisque:Skin.Gold;}
 /// <summary>
 /// Stores the error text for the copy buttons and reveals the diagnostics button. A copy capped at
 /// 60000 characters is written atomically to .dx9update/last-error.txt under root. A failure while
 /// writing is ignored, so recording an error never throws.
 /// </summary>
 void RecordError(Exception? error){lastError=DateTime.UtcNow.ToString("O")+"\n"+error;diagnostics.Visibility=Visibility.Visible;copyHelpError.IsEnabled=true;copyHelpError.Content=CopyErrorLabel;try{string copy=DateTime.UtcNow.ToString("O")+"\n"+error;if(copy.Length>60000)copy=copy.Substring(0,60000);Paths.Atomic(Paths.Safe(root,".dx9update/last-error.txt"),Encoding.UTF8.GetBytes(copy));}catch(Exception){}}
 /// <summary>
 /// Opens a modal dialog owned by the launcher. It shows the catalog version, or a placeholder
 /// before the first successful fetch, and the recorded error text.
 /// </summary>
 void ShowInformation(){StackPanel panel=new(){Margin=new(16)};Window window=new(){Title="Güncelleyici bilgisi",Owner=this,Width=530,Height=360,WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=panel,Background=new SolidColorBrush(Color.FromRgb(30,29,26)),Foreground=Skin.Gold};
panel.Children.Add(new TextBlock{Text="Sürüm: "+(catalog is null?"Henüz kontrol edilmedi":catalog.Version.ToString())+"\nOyuncu kurulumu: tam oyun ZIP'i + seçili güncellemeler",TextWrapping=TextWrapping.Wrap});
TextBox text=new(){Text=lastError==""?"Kayıtlı hata yok. Tam tarama için Dosyaları Kontrol Et / Onar düğmesini kullanabilirsin.":lastError,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Height=200,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new(0,12,0,10)};panel.Children.Add(text);
 Button copy=new(){Content=CopyErrorLabel,IsEnabled=lastError.Length!=0};Skin.TextButton(copy);copy.Click+=(_,_)=>CopyError(copy);panel.Children.Add(copy);window.ShowDialog();}
 /// <summary>
 /// Clipboard.SetText can throw ExternalException while another process holds the clipboard. The
 /// button's label reports either success or that the clipboard is busy.
 /// </summary>
 void CopyError(Button button){try{Clipboard.SetText(lastError);button.Content="Kopyalandı";}catch(ExternalException){button.Content="Pano meşgul. Tekrar dene.";}}
 /// <summary>
 /// Builds a standalone help panel whose link opens VisualCppX64Url through the shell. A
 /// Win32Exception, raised when no handler can open it, shows the address as text instead. The
 /// panel reuses the shared copyHelpError button.
 /// </summary>
 FrameworkElement BuildHelp(){StackPanel panel=new(){Margin=new(16,14,16,8)};panel.Children.Add(new TextBlock{Text="64 bit Guard hatası 126",FontSize=16,FontWeight=FontWeights.SemiBold,Foreground=Skin.Gold,Margin=new(0,0,0,8)});panel.Children.Add(new TextBlock{Text="LoadLibraryExW, error 126 görüyorsan Microsoft Visual C++ Redistributable (x64) paketini indirip kur. Ardından Oyunu Başlat.exe’yi yeniden aç.",TextWrapping=TextWrapping.Wrap,Foreground=Skin.Gold,Margin=new(0,0,0,10)});
 Button link=new(){Content="Microsoft’tan x64 paketini indir",ToolTip=VisualCppX64Url};TextBlock linkStatus=new(){Foreground=Skin.Gold,TextWrapping=TextWrapping.Wrap,Visibility=Visibility.Collapsed,Margin=new(0,0,0,8)};Skin.TextButton(link);link.Click+=(_,_)=>{try{Process.Start(new ProcessStartInfo{FileName=VisualCppX64Url,UseShellExecute=true});linkStatus.Visibility=Visibility.Collapsed;}catch(Win32Exception){linkStatus.Text="Tarayıcı açılamadı. Adresi tarayıcıya yaz. "+VisualCppX64Url;linkStatus.Visibility=Visibility.Visible;}};panel.Children.Add(link);panel.Children.Add(linkStatus);
 panel.Children.Add(new TextBlock{Text="İndirmek için internet gerekir. Başlatıcı bir hata kaydettiğinde aşağıdan kopyalayabilirsin.",Foreground=Skin.Gold,TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,8)});Skin.TextButton(copyHelpError);copyHelpError.Click+=(_,_)=>CopyError(copyHelpError);panel.Children.Add(copyHelpError);
 return panel;}
 /// <summary>
 /// Records the error, then replaces the detail text with guidance chosen by exception type.
 /// Timeouts and cancellations share the connection message, and unmatched types show the
 /// exception's own message. It also relabels the update button for a retry.
 /// </summary>
 void ErrorDetails(Exception error){RecordError(error);switch(error){case UnauthorizedAccessException:detail.Text="Oyun klasörüne yazılamıyor. Klasörün yazma iznini ve güvenlik yazılımının engelleme kaydını kontrol et.";break;case HttpRequestException or TransferInterruptedException or OperationCanceledException:detail.Text="Dosya sunucusuna bağlantı kurulamadı veya kesildi. Bağlantını kontrol edip Yeniden dene'ye bas; indirilen bölüm korunur.";break;case XmlException or UriFormatException:detail.Text="CalveTia.config.xml ayarı geçersiz. Yayınla birlikte gelen ayar dosyasını kullan.";break;default:detail.Text=error.Message;break;}update.Content="Yeniden dene";}
 public Launcher():this(true){}
 /// <summary>
 /// Passing false skips Initialize, which leaves engine null, so Check returns immediately and the
 /// buttons do nothing until an engine exists. While running, Closing cancels the close, requests
 /// cancellation and sets closing so the operation's finally closes the window. Closed disposes the
 /// lease, HttpClient and token source.
 /// </summary>
 public Launcher(bool startAutomatically){Title="Solrovia Güncelleyici";BuildWindow();update.Click+=async(_,_)=>await Check();repair.Click+=async(_,_)=>await Check(true);cancel.Click+=(_,_)=>{cancellation?.Cancel();cancel.IsEnabled=false;status.Text="İşlem durduruluyor; indirilen bölüm korunuyor…";};play.Click+=async(_,_)=>await Play();Closing+=(_,e)=>{if(running){e.Cancel=true;closing=true;cancellation?.Cancel();cancel.IsEnabled=false;detail.Text=activePhase=="install"?"Kurulum güvenle tamamlanınca pencere kapanacak.":"İşlem durdurulunca pencere kapanacak.";}};Closed+=(_,_)=>{lease?.Dispose();http?.Dispose();cancellation?.Dispose();};if(startAutomatically)Loaded+=async(_,_)=>{Initialize();if(update.IsEnabled)await Check();};}
/// <summary>
/// Runs the game's config.exe from root and waits for it to exit. Meanwhile running stays true, so
/// Check and Play return early. In finally, update and repair are re-enabled only if an engine
/// exists, and play only if files were already verified.
/// </summary>
async Task ConfigureGame(){
 if(running){detail.Text="Devam eden işlem bitince oyun ayarlarını açabilirsin.";return;}
 running=true;update.IsEnabled=repair.IsEnabled=architecture.IsEnabled=play.IsEnabled=false;
 try{
  // The game is stopped first, presumably so the settings program does not run against a live
  // client.
  GameTargets.EnsureStopped(root);
  string config=Paths.Safe(root,"config.exe");
  if(!File.Exists(config))throw new FileNotFoundException("Ayar programı eksik. Güncellemeyi kontrol et veya oyun klasörüne güncel config.exe dosyasını ekle.");
  using var process=Process.Start(new ProcessStartInfo(){FileName=config,WorkingDirectory=root,UseShellExecute=false});
  // The wait runs on a worker thread so the window keeps painting; the UI thread resumes once the
  // settings program exits.
  await Task.Run(()=>process.WaitForExit());
 }catch(Exception ex){RecordError(ex);detail.Text="Oyun ayarları açılamadı: "+ex.Message;}
 finally{running=false;update.IsEnabled=repair.IsEnabled=engine!=null;architecture.IsEnabled=true;play.IsEnabled=filesReady;if(closing)Close();}
}
 /// <summary>
 /// Places a navigation button on a canvas and registers it in links, so ConfigureLinks enables it
 /// for a valid address. A failed open is recorded and shown in the detail text.
 /// </summary>
 void AddLink(Canvas canvas,string key,string caption,double x,double y,double width,double height){Button b=new(){IsEnabled=false};Skin.NavigationButton(b,caption);links.Add(key,b);Skin.Place(canvas,b,x,y,width,height);b.Click+=(_,_)=>{if(!destinations.TryGetValue(key,out Uri? uri))return;try{Process.Start(new ProcessStartInfo{FileName=uri.AbsoluteUri,UseShellExecute=true});}catch(Exception ex){RecordError(ex);detail.Text="Bağlantı açılamadı: "+ex.Message;}};}
 /// <summary>
 /// Creates the HttpClient with automatic decompression off and a 30 minute timeout, then the
 /// Engine with the parsed trusted key. It takes the engine lock and holds it in lease. If any step
 /// throws, engine is set back to null and update and repair are disabled, which also stops the
 /// automatic Check on load.
 /// </summary>
 void Initialize(){try{http=new(new HttpClientHandler{AutomaticDecompression=System.Net.DecompressionMethods.None}){Timeout=TimeSpan.FromMinutes(30)};engine=new(root,TrustedKey.Parse(TrustedKey.Blob()),http);lease=engine.Lock();
  // Progress updates are dropped if under 150 ms have passed since the last shown one, unless
  // percent reaches 100, so the final state always shows. The captured operation id discards
  // updates that arrive after a newer operation started or after the run ended.
  engine.Progress=(message,percent)=>{DateTime now=DateTime.UtcNow;if((now-lastProgress).TotalMilliseconds<150&&percent<100)return;lastProgress=now;int id=operation;Dispatcher.BeginInvoke(()=>{if(running&&id==operation){status.Text=message;bar.Value=percent;}});};
  // During check and install the overall bar is indeterminate. Cancel is disabled during install
  // and complete, so an install is never interrupted, and once cancellation has been requested.
  engine.Phase=phase=>{int id=operation;Dispatcher.BeginInvoke(()=>{if(!running||id!=operation)return;activePhase=phase;overall.IsIndeterminate=phase=="check"||phase=="install";cancel.IsEnabled=phase!="install"&&phase!="complete"&&!cancellation!.IsCancellationRequested;if(phase=="install"){status.Text="Dosyalar kuruluyor ve doğrulanıyor…";detail.Text="Kurulum tamamlanıyor. Kapatırsan güvenli bitiş beklenecek.";overallLabel.Text="Kuruluyor…";}});};
  // Transfer updates pass at most every 200 ms, except when a file completes (done equals total)
  // or speed is zero.
  engine.Transfer=(name,done,total,index,count,speed)=>{DateTime now=DateTime.UtcNow;if((now-lastTransfer).TotalMilliseconds<200&&done!=total&&speed!=0)return;lastTransfer=now;int id=operation;
   // overall is done over total as a percentage, with 100 for an empty total. For 52428800 of
   // 104857600 bytes the label reads 50.0 / 100.0 MB · %50.
   Dispatcher.BeginInvoke(()=>{if(!running||id!=operation)return;overall.IsIndeterminate=false;overall.Value=total==0?100:100.0*done/total;transferLabel.Text="Dosya "+index+"/"+count+" · "+name;transferLabel.ToolTip=name;
    overallLabel.Text=(done/1048576.0).ToString("0.0")+" / "+(total/1048576.0).ToString("0.0")+" MB"+(speed>0?" · "+(speed/1048576.0).ToString("0.00")+" MB/sn":"")+" · %"+overall.Value.ToString("0");
    // The remaining time is the bytes left divided by speed. For example, 300 MB left at 2 MB per
    // second gives 150 seconds, which rounds up to 3 minutes. Under 60 seconds shows a fixed
    // "under a minute" text, and 3600 seconds or more switches to hours.
    if(speed>0&&total>done){double seconds=(total-done)/speed;string remaining=seconds<60?"1 dk'dan az":seconds<3600?Math.Ceiling(seconds/60).ToString("0")+" dk":Math.Ceiling(seconds/3600).ToString("0")+" saat";detail.Text="Tahmini kalan süre: "+remaining+". İndirmeyi durdurup daha sonra devam edebilirsin.";}});};
 }catch(Exception ex){status.Text="Güncelleyici açılamadı.";ErrorDetails(ex);engine=null;repair.IsEnabled=update.IsEnabled=false;}}
 /// <summary>
 /// Reads the config from root on every call and throws if the file is missing. As side effects it
 /// refreshes the link destinations, recreates guardPatch with the shared HttpClient, and sets the
 /// executable names. It needs http to be set by Initialize first.
 /// </summary>
 Uri Server(){string path=Paths.Safe(root,"CalveTia.config.xml");if(!File.Exists(path))throw new FileNotFoundException("CalveTia.config.xml eksik. Derleme veya yayın klasöründeki EXE ve config dosyasını birlikte oyun klasörüne kopyalayın.",path);
  // DTDs are prohibited, no resolver is used and the document is capped at 65536 characters. The
  // root element must be updater. run_path and run_path_x64 must each be one of two fixed names,
  // and a missing or invalid url attribute throws UriFormatException.
  using var reader=XmlReader.Create(path,new(){DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null!,MaxCharactersInDocument=65536});var doc=XDocument.Load(reader);if(doc.Root==null||doc.Root.Name!="updater")throw new XmlException("Güncelleyici ayarı geçersiz.");ConfigureLinks(doc.Root);guardPatch=new(root,http,(data,size)=>GuardLzo.Decode(root,data,size));guardPatch.Configure(doc.Root);guardPatch.Progress=text=>Dispatcher.Invoke(()=>{status.Text=text;transferLabel.Text=text;});gameExecutable=(string?)doc.Root.Attribute("run_path")??"metin2client.exe";if(gameExecutable!="metin2client.exe"&&gameExecutable!="metin2client.bin")throw new XmlException("run_path metin2client.exe veya metin2client.bin olmalı.");gameExecutable64=(string?)doc.Root.Attribute("run_path_x64")??"x64/metin2client.exe";if(gameExecutable64!="x64/metin2client.exe"&&gameExecutable64!="x64/metin2client.bin")throw new XmlException("run_path_x64 x64/metin2client.exe veya x64/metin2client.bin olmalı.");return Uri.TryCreate((string?)doc.Root.Attribute("url"),UriKind.Absolute,out Uri? uri)?uri:throw new UriFormatException("Güncelleme adresi eksik veya geçersiz.");}
 /// <summary>
 /// Recomputes notesAddress and every registered link from the config attributes named after their
 /// keys. A link without a valid address is disabled and has its tooltip explain why; only valid
 /// links get an entry in destinations.
 /// </summary>
 void ConfigureLinks(XElement config){notesAddress=WebAddress((string?)config.Attribute("notes_url"));notesLink.Visibility=notesAddress is null?Visibility.Collapsed:Visibility.Visible;notesLink.ToolTip=notesAddress is null?"Programdaki güncelleme notlarını göster":"Tarayıcıda aç: "+notesAddress.Host;destinations.Clear();foreach(var pair in links){Uri? uri=WebAddress((string?)config.Attribute(pair.Key));bool valid=uri is not null;pair.Value.IsEnabled=valid;pair.Value.ToolTip=valid?uri!.Host:"Bu bağlantının adresi ayarlanmamış.";if(valid)destinations[pair.Key]=uri!;}}
 /// <summary>
 /// Returns early if an operation is running or no engine exists. fullCheck selects the full repair
 /// scan instead of the quick update check. All action buttons except cancel are disabled until
 /// finally.
 /// </summary>
 async Task Check(bool fullCheck=false){if(running||engine==null)return;running=true;filesReady=false;architecture.IsEnabled=false;play.IsEnabled=false;repair.IsEnabled=update.IsEnabled=false;cancel.IsEnabled=true;cancel.Content="İşlemi durdur";
  operation++;activePhase="check";bar.Value=0;transferLabel.Text=fullCheck?"Tam dosya taraması…":"Güncellemeler kontrol ediliyor…";overallLabel.Text=fullCheck?"Dosya kontrolü ve onarım":"Güncelleme kontrolü";diagnostics.Visibility=Visibility.Collapsed;SelectPage(LauncherPage.Update);overall.IsIndeterminate=true;overall.Value=0;
  // A fresh token source replaces the old one for each run, so a cancellation from the previous
  // run never carries over.
  cancellation?.Dispose();cancellation=new();detail.Text=fullCheck?"Yayındaki tüm dosyalar taranacak; eksik veya bozuk dosyalar onarılacak.":"Yeni güncellemeler, eksik ve değişen dosyalar kontrol ediliyor.";
  try{
   // Recover runs before anything else, then the config is reread so edits to it apply on each
   // check.
   await Task.Run(()=>engine.Recover());var server=Server();status.Text="Güncelleyici sürümü kontrol ediliyor…";
   // When SelfUpdate reports a newer updater, the lease is released and closing is set. The
   // finally block then closes the window, because running is false by then.
   if(await SelfUpdate.Check(server,http!,TrustedKey.Parse(TrustedKey.Blob()),cancellation.Token)){status.Text="Güncelleyici yenileniyor…";lease?.Dispose();lease=null;closing=true;return;}
   // The fetched catalog supplies the version and notes shown on the notes page and in the header.
   // UsingLocalRelease indicates the installed release is newer than the server's, in which case
   // no download follows.
   catalog=await engine.Fetch(server,cancellation.Token,fullCheck);notesHeading.Text="SÜRÜM "+catalog.Version;releaseNotes.Text=string.IsNullOrWhiteSpace(catalog.Notes)?"Bu sürüm için güncelleme notu eklenmemiş.":catalog.Notes;notesView.ScrollToTop();versionLabel.Text="Sürüm "+catalog.Version;detail.Text=engine.UsingLocalRelease?"Kurulu sürüm sunucudakinden daha yeni. Yerel dağıtım hazır.":"Sürüm "+catalog!.Version+(catalog!.PatchOnly?" · ZIP ile kurulan oyuna seçili dosya güncellemesi uygulanır.":" · Yalnızca eksik veya değişen dosyalar indirilir.");
   if(!engine.UsingLocalRelease)await Task.Run(()=>engine.Update(server,catalog!,cancellation.Token,fullCheck));
   // guardPatch then updates against the catalog's file list, and BackupExtraPacks returns how
   // many extra files it kept aside; that count is added to the detail text.
   await Task.Run(()=>guardPatch.Update(cancellation.Token,true,catalog.Files));int kept=await Task.Run(()=>engine.BackupExtraPacks(catalog,cancellation.Token));
   // Only this success path sets filesReady and enables play; every failure path leaves both off.
   status.Text=engine.UsingLocalRelease?"Yerel sürüm hazır.":catalog.PatchOnly?"Seçili güncellemeler hazır.":"Oyun hazır.";bar.Value=100;overall.Value=100;filesReady=true;play.IsEnabled=true;overallLabel.Text="Tamamlandı · %100";transferLabel.Text=fullCheck?"Listedeki "+catalog!.Files.Count+" dosya tarandı ve onarıldı":"Güncelleme kontrolü tamamlandı";detail.Text=engine.UsingLocalRelease?"Kurulu sürüm sunucudakinden daha yeni. Oyunu Başlat düğmesini kullanabilirsin.":fullCheck?"Dosya kontrolü ve onarım tamamlandı. Oyunu başlatabilirsin.":"Oyun güncel. Oyunu Başlat düğmesini kullanabilirsin.";if(kept>0)detail.Text+="\n"+kept+" dosya korundu; eski packler yedeğe, kişisel ayarlar UserData klasörüne taşındı.";update.Content="Güncellemeyi kontrol et";
  }catch(OperationCanceledException ex){status.Text="İşlem durduruldu.";overallLabel.Text="Duraklatıldı · indirilen bölüm korunur";detail.Text=fullCheck?"Tam taramayı yeniden başlatmak için Dosyaları Kontrol Et / Onar düğmesini kullan.":"Yeniden kontrol ettiğinde kalan yerden devam eder.";update.Content="Devam et";if(!cancellation.IsCancellationRequested){status.Text="Sunucu yanıtı zaman aşımına uğradı.";ErrorDetails(ex);}}
  catch(Exception ex){status.Text="Güncelleme tamamlanamadı.";overallLabel.Text="Tamamlanamadı · ayrıntıları kontrol et";ErrorDetails(ex);}
  finally{running=false;architecture.IsEnabled=true;overall.IsIndeterminate=false;repair.IsEnabled=update.IsEnabled=true;cancel.IsEnabled=false;if(closing)Close();}}
 /// <summary>
 /// Runs only after a successful Check has set catalog and filesReady. It bumps operation and
 /// replaces the token source, the same way Check does.
 /// </summary>
 async Task Play(){if(running||catalog==null||!filesReady)return;running=true;architecture.IsEnabled=false;play.IsEnabled=repair.IsEnabled=update.IsEnabled=false;operation++;status.Text="Oyun başlatılıyor…";SelectPage(LauncherPage.Update);activePhase="check";cancellation?.Dispose();cancellation=new();
  // Extra packs are backed up, then the executable is resolved and must exist before guardPatch
  // verifies it. VerifyMachine is told whether the file lives in root's x64 folder. The
  // architecture choice is written atomically, the client starts with root as its working
  // directory, and closing makes finally close the launcher.
  try{await Task.Run(()=>engine!.BackupExtraPacks(catalog!,cancellation!.Token));cancellation.Token.ThrowIfCancellationRequested();if(closing)return;string executable=engine!.GameExecutable(catalog!,gameExecutable,guardPatch!.Architecture(ArchitecturePreference),null,gameExecutable64);if(!File.Exists(executable))throw new IOException("Oyun istemcisi eksik. Dosyaları Kontrol Et / Onar işlemini çalıştır.");await Task.Run(()=>guardPatch!.VerifyForLaunch(executable,cancellation.Token));GameTargets.VerifyMachine(executable,Path.GetDirectoryName(executable)!.TrimEnd('\\').Equals(Path.Combine(root,"x64").TrimEnd('\\'),StringComparison.OrdinalIgnoreCase));Paths.Atomic(Paths.Safe(root,".dx9update/client-architecture.txt"),Encoding.UTF8.GetBytes(ArchitecturePreference));Process.Start(new ProcessStartInfo(){FileName=executable,WorkingDirectory=root,UseShellExecute=false});closing=true;}
  catch(OperationCanceledException){status.Text="Başlatma iptal edildi.";}catch(Exception ex){status.Text="Oyun başlatılamadı.";ErrorDetails(ex);}
  finally{running=false;architecture.IsEnabled=true;repair.IsEnabled=update.IsEnabled=true;play.IsEnabled=filesReady;if(closing)Close();}}
}
