/*
 * Renders a date picker made of three text boxes for year, month and day, a button, and a hidden
 * pop-up month grid driven by a client script block. OnLoad registers that script once per page
 * type and, on postback, rebuilds Value from the three posted fields. RenderContents writes the
 * boxes and the grid with element ids formed from the control's ID plus a fixed suffix, and the
 * script functions find elements by the same rule. Value is kept in view state, so it survives
 * round trips and defaults to today. Each style property is applied to its part of the markup as
 * that part is written.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing;
using System.Drawing.Design;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace Controls
{
	/// <summary>
	/// 创建自定义 ASP.NET Web 窗体控件的说明，请参阅 http://go.microsoft.com/fwlink/?linkid=14306&amp;clcid=0x804
	/// </summary>
	[
	ToolboxData("<{0}:DropDownCalendar runat=server></{0}:DropDownCalendar>"),
	ToolboxBitmap(typeof(DropDownCalendar), "Resource.Control.bmp")
	]	
	public class DropDownCalendar : System.Web.UI.WebControls.WebControl 
	{	
		/// <summary>
		/// Registration key; paired with the page type, it makes the script block appear once per
		/// page even when several calendars share it.
		/// </summary>
		string key="dropdowncalendar_script";
		/// <summary>
		/// Every function takes the control's ID and reaches elements by appending suffixes such as
		/// _date, _year, _month, _yeartext or _dayN, so it depends on the ids RenderContents
		/// writes. daysInMonth takes a zero-based month and adds one day to February when the year
		/// is divisible by 4, while display and changemonth work with months 1 to 12 and wrap 13 to
		/// January of the next year and 0 to December of the previous one.
		/// </summary>
		string script=@"
<script language =javascript>
function showCalendar(calendar) 
{    
    var odate = document.getElementById(calendar+'_date'); 
    if ( odate.style.visibility=='hidden' ){
        var y = document.getElementById(calendar+'_yeartext').value;     
        var m = document.getElementById(calendar+'_monthtext').value;
        display( calendar,y,m);  
        odate.style.visibility='visible';
        odate.style.display = 'block'; 
    }else{
        odate.style.visibility='hidden';
        odate.style.display = 'none'; 
    }
}

function changemonth(calendar,par)
{   
    var omonth = document.getElementById(calendar+'_month');
    var oyear = document.getElementById(calendar+'_year'); 
    var m = omonth.innerText;
    var y = oyear.innerText;
    m = parseInt(m)+par;     
    if(parseInt(m)>12){ 
      m = 1; 
      y = parseInt(y)+1;
    } else  if(parseInt(m)< 1) {
      m = 12; 
      y = parseInt(y)-1;
    }   
    display(calendar, y,m);
}

function daysInMonth(month,year) 
{
    var ds=new Array(31,28,31,30,31,30,31,31,30,31,30,31);
    var n=ds[month];
    if(month==1&&year%4==0) ++n;
    return n;
}

function display(calendar,year,month)
{     
    var omonth = document.getElementById(calendar+'_month');
    var oyear = document.getElementById(calendar+'_year');   
    oyear.innerText = year;
    omonth.innerText = month;         
    var start=new Date(year,month-1,1).getDay();   
    var days=daysInMonth(month-1,year);      
    var pm = month-1,py = year; 
    if ( pm == 0 ){
      pm = 12;
      py = year-1;
    }     
    var pd=daysInMonth(pm-1,py); 
    var day = calendar + '_day';     
    for(var i=0;i< start;i++){
       var td = document.getElementById(day+i);
       var d = pd-start+i+1;
       td.innerHTML='<font color = #808080>'+d+'</font>';        
       td.title=d+'日';     
    }
    for(var i= start+days; i< 42;i++){       
        var td = document.getElementById(day+i);  
        var d = i-start-days+1;     
        td.innerHTML='<font color = #808080>'+d+'</font>';   
        td.title=d+'日';                 
    }
    for(var i=1;i<=days;i++){    
        var td = document.getElementById( day +(start+i-1));
        td.innerText=i;       
        td.title=year+'年'+ month+'月'+i+'日';          
    }  
}

function validate(calendar)
{
    var oyear = document.getElementById(calendar+'_yeartext'); 
    var omonth = document.getElementById(calendar+'_monthtext');
    var oday = document.getElementById(calendar+'_daytext');
    var y = oyear.value;
    var m = omonth.value;
    var d = oday.value;
    var today = new Date();
    if ( isNaN(y)||y > 9999 || y< 1000){
        y = today.getFullYear();
        oyear.value = y;
    }    
    if ( isNaN(m)|| m > 12 || m< 1){
        m = today.getMonth();
        omonth.value = m + 1;
    }
    if ( isNaN(d) || d < 1 || d > daysInMonth(omonth.value-1,y)){
        d = 10;
        oday.value = d;
    }
}

function setvalue(calendar,index)
{
    var y = document.getElementById(calendar+'_year').innerText;
    var m = document.getElementById(calendar+'_month').innerText;
    var d = document.getElementById(calendar+'_day'+index).innerText; 
    if ( parseInt(d) - 2 > index ) {
        m = parseInt(m)-1;
        if ( m == 0){
           m = 12;
           y = parseInt(y) - 1;
        }
    }else if (parseInt(d)+26<index ){
        m=parseInt(m)+1;
        if ( m == 13){
           m = 1;
           y = parseInt(y) + 1;
       }
    } 
    document.getElementById(calendar+'_yeartext').value = y;
    document.getElementById(calendar+'_monthtext').value = m;
    document.getElementById(calendar+'_daytext').value = d;
    showCalendar(calendar);  
}
</script>";
  protected override void OnLoad(EventArgs e)
  {
     base.OnLoad (e);
     // Without a page there is nowhere to register the script or read posted values, so nothing is
     // done.
     if ( this.Page != null ) {
            ClientScriptManager cs = this.Page.ClientScript;
            Type t = this.Page.GetType();
            if ( !cs.IsClientScriptBlockRegistered(t,key) )
                cs.RegisterClientScriptBlock(t,key,script);
           // The text boxes post under names equal to their ids, so the entered parts come back
           // under these keys. For example, 2024, 05 and 09 join to "2024-05-09". If any part
           // fails to parse, including a field that is absent, Value falls back to today.
           if( this.Page.IsPostBack){
             string yy =this.Page.Request.Form[this.ID+"_yeartext"];
             string mm =this.Page.Request.Form[this.ID+"_monthtext"];
             string dd =this.Page.Request.Form[this.ID+"_daytext"];
             try{ this.Value= DateTime.Parse(yy+"-"+mm+"-"+dd);}
             catch{this.Value= DateTime.Today;}
           }
     } 
  }

		/// <summary>
		/// Style instances created once in the constructor and handed out by the get-only
		/// properties below.
		/// </summary>
		private TableItemStyle titleStyle;
		private TableItemStyle dayStyle;
		private TableItemStyle nextprevStyle;
		private TableItemStyle dayHeaderStyle;
		private TableItemStyle weekendDayStyle;
		private TableItemStyle dateStyle;
		private Style buttonStyle;

		/// <summary>
		/// Creates every style up front so the properties never return null and markup can set
		/// their sub-properties directly.
		/// </summary>
		public DropDownCalendar()
		{
         titleStyle = new TableItemStyle();
			dayStyle = new TableItemStyle();
			nextprevStyle = new TableItemStyle();
			dayHeaderStyle = new TableItemStyle();
			weekendDayStyle = new TableItemStyle();
			dateStyle = new TableItemStyle();
			buttonStyle = new Style();
		}
        /// <summary>
        /// Each style is persisted as nested markup and has no setter, so pages change this
        /// instance rather than replace it.
        /// </summary>
        [
		PersistenceMode(PersistenceMode.InnerProperty),
     Category("Styles"),
		]
		public TableItemStyle TitleStyle {
			get {
				return titleStyle;
			}
		}

		/// <summary>
		/// Applied to weekday cells of the grid; its HorizontalAlign also decides whether every
		/// grid cell is centred, weekend cells included.
		/// </summary>
		[
     Category("Styles"),
		PersistenceMode(PersistenceMode.InnerProperty),
		]
		public TableItemStyle DayStyle {
			get {
				return dayStyle;
			}
		}

		/// <summary>
		/// Applied to the two cells holding the previous-month and next-month links.
		/// </summary>
		[
     Category("Styles"),
		PersistenceMode(PersistenceMode.InnerProperty),
		]
		public TableItemStyle NextPrevStyle {
			get {
				return nextprevStyle;
			}
		}

		/// <summary>
		/// Applied to each weekday header cell; when its alignment is unset the headers are
		/// centred.
		/// </summary>
		[
     Category("Styles"),
		PersistenceMode(PersistenceMode.InnerProperty),
		]
		public TableItemStyle DayHeaderStyle {
			get {
				return dayHeaderStyle;
			}
		}

		/// <summary>
		/// Used instead of DayStyle for the first and last columns, which hold Sunday and Saturday.
		/// </summary>
		[
     Category("Styles"),
		PersistenceMode(PersistenceMode.InnerProperty),
		]
		public TableItemStyle WeekendDayStyle {
			get {
				return weekendDayStyle;
			}
		}


		/// <summary>
		/// Applied to the pop-up div; an empty width becomes 200px and an unset border becomes 1px
		/// outset.
		/// </summary>
		[
		PersistenceMode(PersistenceMode.InnerProperty),
     Category("Styles"),
		]
		public TableItemStyle DateStyle {
			get {
				return dateStyle;
			}
		}

		/// <summary>
		/// Applied to the button that opens and closes the pop-up.
		/// </summary>
		[
		PersistenceMode(PersistenceMode.InnerProperty),
     Category("Styles"),
		]
		public Style ButtonStyle {
			get {
				return buttonStyle;
			}
		}

      [
		 PersistenceMode(PersistenceMode.Attribute),
		 Category("Behavior"),
		 DefaultValue(""),
		]
		public DateTime Value
		{
			get
			{
              // When nothing has been stored yet, the current date is returned, so a fresh control
              // shows today.
              object val= ViewState["Value"];
              return val==null?DateTime.Today:(DateTime)val;
			}
			
			set
			{
              ViewState["Value"]=value;
			}
		}
		
		/// <summary>
		/// These empty overrides drop the wrapper element WebControl would write; RenderContents
		/// puts the control's own attributes on its outer table instead.
		/// </summary>
		public override void RenderBeginTag(HtmlTextWriter writer) {}

		public override void RenderEndTag(HtmlTextWriter writer) {}

		/// <summary>
		/// Writes a narrow centred cell holding one of the year, month or day labels between the
		/// input cells.
		/// </summary>
		private void RenderSeparator(HtmlTextWriter writer,string s)
		{
          writer.AddAttribute(HtmlTextWriterAttribute.Width,"10%");	
          writer.AddAttribute(HtmlTextWriterAttribute.Align,"center");	
          writer.RenderBeginTag(HtmlTextWriterTag.Td);
          writer.Write(s);
          writer.RenderEndTag();
		}

	   private void RenderInput(HtmlTextWriter writer,string id, string value) 
	   {
             // Pads a single-character part with a leading zero, so month 5 shows as "05" while a
             // four-digit year is left unchanged.
             string val=(value.Length==1)?("0"+value):value;
			writer.AddAttribute(HtmlTextWriterAttribute.Width,"16%");	
         writer.RenderBeginTag(HtmlTextWriterTag.Td);
			writer.AddAttribute(HtmlTextWriterAttribute.Id, id);
			// The name must equal the id, because OnLoad reads the posted value back under that
			// key.
			writer.AddAttribute(HtmlTextWriterAttribute.Name, id);
			writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "none");
			writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "0");	
         writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor,"transparent");
			writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
			writer.AddAttribute(HtmlTextWriterAttribute.Value,val);
			// validate replaces a non-numeric year or one outside 1000 to 9999 with the current
			// year, a month outside 1 to 12 with the current month, and a day beyond the month's
			// length with 10.
			writer.AddAttribute(HtmlTextWriterAttribute.Onchange, "validate('"+this.ID+"')");
			writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "center");
			writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
			writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "100%");
			writer.RenderBeginTag(HtmlTextWriterTag.Input);
			writer.RenderEndTag();
         writer.RenderEndTag();
		}

		protected override void RenderContents(HtmlTextWriter writer)
		{
			// The control's own attributes go on this table; the border and width defaults below
			// apply only when the page left them unset.
			AddAttributesToRender(writer);
			if ( BorderStyle == BorderStyle.NotSet ) writer.AddStyleAttribute("border","2px inset");
			if ( Width == Unit.Empty ) writer.AddAttribute(HtmlTextWriterAttribute.Width, "1px");	
          writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding,"0");
          writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing,"0");	
         writer.RenderBeginTag(HtmlTextWriterTag.Table);
         writer.RenderBeginTag(HtmlTextWriterTag.Tr);
         RenderInput(writer,this.ID+"_yeartext",Value.Year.ToString());
         RenderSeparator(writer,"年");
         RenderInput(writer,this.ID+"_monthtext",Value.Month.ToString());
         RenderSeparator(writer,"月");
         RenderInput(writer,this.ID+"_daytext",Value.Day.ToString());
         RenderSeparator(writer,"日");
         writer.AddAttribute(HtmlTextWriterAttribute.Width,"20%");
         writer.AddAttribute(HtmlTextWriterAttribute.Align,"right");
         writer.RenderBeginTag(HtmlTextWriterTag.Td);
         ButtonStyle.AddAttributesToRender(writer);
         writer.AddAttribute(HtmlTextWriterAttribute.Id,this.ID+"_button");
         writer.AddAttribute(HtmlTextWriterAttribute.Type,"button");
         // showCalendar toggles the pop-up; when it opens, it draws the month currently typed into
         // the year and month boxes.
         writer.AddAttribute(HtmlTextWriterAttribute.Onclick,"showCalendar('"+this.ID+"')");
         writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "18px");
         writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "100%");
         writer.RenderBeginTag(HtmlTextWriterTag.Input);
         writer.RenderEndTag();
         writer.RenderEndTag();
         writer.RenderEndTag();
         writer.RenderEndTag();
         // In the designer only the input row is drawn; the pop-up and its grid are left out.
         if ( this.DesignMode) return;
         DateStyle.AddAttributesToRender(writer);
             
			if ( DateStyle.Width == Unit.Empty ) 
				writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "200px"); 
         if ( DateStyle.BorderStyle == BorderStyle.NotSet ) writer.AddStyleAttribute("border","1px outset");
         writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID+"_date");
			// The pop-up starts hidden and out of the flow. showCalendar checks visibility to
			// decide which way to toggle, then flips both visibility and display.
			writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "absolute");
			writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
			writer.AddStyleAttribute(HtmlTextWriterStyle.Visibility, "hidden");
         writer.RenderBeginTag(HtmlTextWriterTag.Div);
	      writer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
		   writer.AddAttribute(HtmlTextWriterAttribute.Height, "100%");
		   writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
		   writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
		   writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
		   writer.AddStyleAttribute(HtmlTextWriterStyle.BorderCollapse, "collapse");
		   writer.AddStyleAttribute(HtmlTextWriterStyle.Cursor, "hand");
			writer.RenderBeginTag(HtmlTextWriterTag.Table);
			writer.RenderBeginTag(HtmlTextWriterTag.Tr);
			TitleStyle.AddAttributesToRender(writer);
			writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "7");
			writer.RenderBeginTag(HtmlTextWriterTag.Td);
			writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
			writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
			writer.RenderBeginTag(HtmlTextWriterTag.Table);
			writer.RenderBeginTag(HtmlTextWriterTag.Tr);
						
			NextPrevStyle.AddAttributesToRender(writer);
			writer.RenderBeginTag(HtmlTextWriterTag.Td);
			writer.AddAttribute(HtmlTextWriterAttribute.Title, "转到上一个月");
			// Steps the shown month back by one, reading the current year and month from the spans
			// written below.
			writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "changemonth('"+this.ID+"',-1)");
			writer.RenderBeginTag(HtmlTextWriterTag.A);
			writer.Write("<");
			writer.RenderEndTag();
			writer.RenderEndTag();
							
			writer.AddAttribute(HtmlTextWriterAttribute.Align, "center");
			writer.AddAttribute(HtmlTextWriterAttribute.Width, "70%");
			writer.RenderBeginTag(HtmlTextWriterTag.Td);
			// These spans start empty; display fills them with the shown year and month, and
			// changemonth and setvalue read them back.
			writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID+"_year");
			writer.RenderBeginTag(HtmlTextWriterTag.Span);
			writer.RenderEndTag();
			writer.Write("年");
			writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID+"_month");
			writer.RenderBeginTag(HtmlTextWriterTag.Span);
			writer.RenderEndTag();
			writer.Write("月");
			writer.RenderEndTag();
						
			NextPrevStyle.AddAttributesToRender(writer);
			writer.AddAttribute(HtmlTextWriterAttribute.Align, "right");
			writer.RenderBeginTag(HtmlTextWriterTag.Td);
			writer.AddAttribute(HtmlTextWriterAttribute.Title, "转到下一个月");
			// Steps the shown month forward by one, wrapping December to January of the next year.
			writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "changemonth('"+this.ID+"',1)");
			writer.RenderBeginTag(HtmlTextWriterTag.A);
			writer.Write(">");
			writer.RenderEndTag();
			writer.RenderEndTag();
			writer.RenderEndTag();
						
			writer.RenderEndTag();
			writer.RenderEndTag();
			writer.RenderEndTag();
			
			writer.RenderBeginTag(HtmlTextWriterTag.Tr);
			string[] daysName = {                                    
					  "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六"
					  };
			foreach (string dayOfWeek in daysName)
			{
				DayHeaderStyle.AddAttributesToRender(writer);
				writer.AddAttribute(HtmlTextWriterAttribute.Scope, "col");
				if ( DayHeaderStyle.HorizontalAlign == HorizontalAlign.NotSet ) 
					writer.AddAttribute(HtmlTextWriterAttribute.Align, "center");
				writer.AddAttribute(HtmlTextWriterAttribute.Abbr, dayOfWeek);
				writer.RenderBeginTag(HtmlTextWriterTag.Th);
				// Each name is three characters long; Substring(2) writes only the last character
				// in the header cell, while the full name goes into abbr.
				writer.Write(dayOfWeek.Substring(2));
				writer.RenderEndTag();
			}
			writer.RenderEndTag();
			writer.WriteLine("<!--end:header-->");
			// Numbers the 42 cells 0 to 41 in row order to match the ids display fills. display
			// puts day 1 at the cell given by the weekday of the first (0 for Sunday, matching the
			// header order). It fills earlier cells in grey with the end of the previous month and
			// later cells with the start of the next month. For a month starting on Wednesday
			// after a 30-day month, cells 0 to 2 show 28, 29 and 30.
			int dn = 0;
			for (int i = 0; i < 6; i++)
			{
				writer.RenderBeginTag(HtmlTextWriterTag.Tr);
				for (int j = 0; j < 7; j++)
				{
					// Columns 0 and 6 are Sunday and Saturday in the header order above.
					if ( j ==0 || j == 6 ) WeekendDayStyle.AddAttributesToRender(writer);
					else DayStyle.AddAttributesToRender(writer);
					if ( DayStyle.HorizontalAlign == HorizontalAlign.NotSet ) 
						writer.AddAttribute(HtmlTextWriterAttribute.Align, "center");
					writer.AddAttribute(HtmlTextWriterAttribute.Width, "14%");
               writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID+"_day"+dn.ToString());
					// setvalue detects a grey spill-over cell by comparing its number with the day
					// it shows. Cell 1 showing 30 meets d-2 > index and moves to the previous
					// month; cell 38 showing 3 meets d+26 < index and moves to the next month. It
					// then writes year, month and day into the text boxes and closes the pop-up.
					writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "setvalue('"+this.ID+"',"+dn+")");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);
					writer.RenderEndTag();
					++dn;
				}
				writer.RenderEndTag();
			}
			writer.RenderEndTag();
			writer.RenderEndTag();
		}

	}
}
