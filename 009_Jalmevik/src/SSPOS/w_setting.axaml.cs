/*
 * A settings window that binds this device to a server account. The constructor copies the passed
 * values into the bindable dictionary and turns the stored device-type label into an index for the
 * view. Pressing Enter turns the index back into a label and sends the bind request. If the server
 * replies OK, the code fills the session values, opens a MariaDB connection to the chosen server,
 * saves the session and closes the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using g;
using System;
using System.Collections.Generic;
using System.Text;
using Jalmevik;
using Jalmevik.Forest;

namespace SSPOS
{
  public partial class w_setting : BaseWindow
  {
    public xobsdic bf { get; } = new();
    public w_setting(xdic rs)
    {
      InitializeComponent();
      foreach (KeyValuePair<string,object> d in rs)
      {
        bf[d.Key]=d.Value;
      }
      // The login ID starts as the stored user, and the password always starts empty.
      bf["LogID"]=bf["sUser"];
      bf["LogPass"]="";
      // Two labels both map to index 3. A label not listed here leaves pType1 unset.
      switch (bf.GetString("pType"))
      {
        case "自助收银机": bf["pType1"]=0; break;
        case "移动收银机": bf["pType1"]=1; break;
        case "触屏收银机": bf["pType1"]=2; break;
        case "智能分货机":
        case "智能分货程序": bf["pType1"]=3; break;
      }
      this.DataContext=this;
    }

    private async void cmbEnter_Clicked(object sender,RoutedEventArgs e)
    {
      // Index 3 always writes back the second of its two labels. Any other value leaves pType
      // unchanged.
      switch (bf.GetString("pType1"))
      {
        case "0": bf["pType"]="自助收银机"; break;
        case "1": bf["pType"]="移动收银机"; break;
        case "2": bf["pType"]="触屏收银机"; break;
        case "3": bf["pType"]="智能分货程序"; break;
      }
      xdic dic=new()
      {
        ["corpid"]=bf.GetString("corpid"),
        ["logid"]=bf.GetString("LogID"),
        ["password"]=bf.GetString("LogPass")
      };
      // The button is re-enabled either in the finally block or in the failure branch.
      cmbEnter.IsEnabled=false;
      ForestApp.fillbindinfo(dic);
      // If fillbindinfo left appname empty or missing, it falls back to "Touch".
      dic["appname"]=dic.GetString("appname")==string.Empty?"Touch":dic["appname"];
      xdic json=await xhttp.req("/ant/user/BindDevice",dic);
      if (json.str("ReturnCode")=="OK")
      {
        await MsgBox("认证完成","确定","取消");
        SessionInfo.sInfo["corpid"]=bf["corpid"];
        SessionInfo.sInfo["pType"]=bf["pType"];
        SessionInfo.sInfo["posid"]=bf["posid"];
        SessionInfo.sInfo["Server"]=bf["Server"];
        SessionInfo.sInfo["Port"]="3306";
        SessionInfo.sInfo["sUser"]=bf["LogID"];
        SessionInfo.sInfo["IsAuthen"]="YES";
        string ls_server=string.Empty;
        string ls_port=string.Empty;
        if (bf.GetString("Server").IndexOf(":")>0)
        {
          ls_server=bf.GetString("Server");
          string[] sss=ls_server.Split(':');
          if (xapi.IsNumber(sss[1])) SessionInfo.sInfo["Port"]=sss[1];
          ls_server=sss[0];
        }
        else
        {
          ls_server=bf.GetString("Server");
        }
        try
        {
          xmysql sqlca=new();
          sqlca.DBMS="MariaDB";
          sqlca.Server=ls_server;
          sqlca.Port=SessionInfo.sInfo.GetString("Port")==string.Empty?"3306":SessionInfo.sInfo.GetString("Port");
          sqlca.Database="maxpos";
          sqlca.Logid="root";
          sqlca.LogPass=AppSettings.__default_db_pwd;
          sqlca.Open();
          AppSettings.sqlca=sqlca;
        }
        catch (Exception ex)
        {
          await MsgBox(ex.Message,"确定","取消");
          return;
        }
        finally
        {
          cmbEnter.IsEnabled=true;
        }
        // A failed Open has already returned, so the session is saved only once the database
        // connection is open.
        SessionInfo.Save(SessionInfo.sInfo);
        try
        {
          this.Close(new xdic());
        }
        catch
        {
        }
      }
      else
      {
        string errmsg=json.ContainsKey("errmsg")?"认证失败: "+json.str("errmsg"):"认证失败, 请联系客服处理。";
        await MsgBox(errmsg,"确定","取消");
        cmbEnter.IsEnabled=true;
        return;
      }
    }
    private void cmbCancel_Clicked(object sender,RoutedEventArgs e)
    {
      this.Close();
    }
  }
}
