/*
 * Runs a self-test that simulates setting up a second desktop PC on an isolated desktop. It first
 * checks role persistence, the store-origin and download checks in a separate data folder. It then
 * drives the embedded WebView to create an owner, a cashier and a product on a local gateway port.
 * Finally it signs in as that cashier through the gateway and confirms the session survives API
 * requests. Each failed check throws, so FinishTest is reached only when every step passes.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Windows.Storage;

namespace RalnoTec {
    internal sealed partial class MainWindow : Form {
        private async Task RunReplacementTestAsync() {
            if (!isolated || output == null) throw new InvalidOperationException("A simulated desktop is required.");
            string secondaryData = Path.Combine(dataDir, "replacement-sim");
            Directory.CreateDirectory(secondaryData);
            // A fresh secondary folder must hold no saved role, so the new PC is expected to ask
            // for role selection.
            if (DesktopRole.Existing(secondaryData, false) != null) throw new Exception("New PC did not request role selection");
            DesktopRole savedRole = DesktopRole.BoundStore("KC-ABCDEF234567", "synthetic-store", "https://kc-abcdef234567.shop-portal.example", "shop-portal.example");
            savedRole.Save(secondaryData);
            // The saved entry must read back unchanged, and the secondary folder must not contain
            // the store database file.
            if (DesktopRole.Existing(secondaryData, false).Entry != savedRole.Entry || File.Exists(Path.Combine(secondaryData, "kc-kasir.sqlite"))) throw new Exception("Role persistence or secondary data isolation failed");
            // The origin differs from the store code by one character and must raise
            // InvalidDataException. If CheckOrigin returns, the plain Exception thrown next is not
            // caught and ends the test.
            try { DesktopRole.CheckOrigin("https://kc-abcdef234565.shop-portal.example", "KC-ABCDEF234567", "shop-portal.example"); throw new Exception("Wrong shop accepted"); } catch (InvalidDataException) {}
            try { DesktopRole.CheckOrigin("http://kc-abcdef234567.shop-portal.example", "KC-ABCDEF234567", "shop-portal.example"); throw new Exception("HTTP accepted"); } catch (InvalidDataException) {}
            if (!DesktopRole.OfficialDownload("https://shop-portal.example/unduh/kc-kasir-stok") || DesktopRole.OfficialDownload("https://shop-portal.example.other.example/unduh/kc-kasir-stok")) throw new Exception("Download origin mismatch");
            steps.Add("Saved PC role bound to the correct store, native download allowlist and secondary folder checked");

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int gatewayPort;
            // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped
            // right away so the gateway enabled below can bind that port number.
            try { gatewayPort = ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
            await WaitForAsync("document.querySelector('input[name=username]')", "owner setup");
            // The script runs setup, creates the cashier, resets its password to get a generated
            // one, adds a product with stock 5 and enables the gateway on the reserved port with
            // workspace off. Errors land in window.testResult.error.
            await view.CoreWebView2.ExecuteScriptAsync("window.testResult=null;(async()=>{\n              const send=async(path,data,method='POST')=>{const r=await fetch(path,{method,headers:{'Content-Type':'application/json','X-KC-Request':'1'},body:JSON.stringify(data)});const j=await r.json();if(!r.ok)throw Error(JSON.stringify(j));return j};\n              await send('/api/setup',{username:'owner-pc2',password:'temporary'});\n              const staff=await send('/api/users',{username:'cashier-pc2',password:'temporary',permissions:['cashier'],apps:['desktop']});\n              const key=await send('/api/users/security',{currentPassword:'temporary',action:'password',userId:staff.id});\n              await send('/api/products',{sku:'PC2-SIM',name:'Barang PC kedua',price:10000,costPrice:5000,initialStock:5});\n              await send('/api/selling-admin',{enabled:true,workspaceEnabled:false,port:PORT},'PATCH');\n              window.testResult={password:key.password};})().catch(e=>window.testResult={error:String(e)});".Replace("port:PORT","port:" + gatewayPort));
            await WaitForAsync("window.testResult!==null","simulated store");
            string password=await view.CoreWebView2.ExecuteScriptAsync("window.testResult.password||''");
            // ExecuteScriptAsync returns JSON, so an empty password comes back as the
            // two-character text "" including its quotes.
            if(password=="\"\""){string error=await view.CoreWebView2.ExecuteScriptAsync("window.testResult.error");throw new Exception(error);}
            role=new DesktopRole{StoreCode="KC-ABCDEF234567",Entry=new Uri("http://127.0.0.1:"+gatewayPort+"/desktop-client/")};
            origin=role.Entry;
            await NavigateAsync(view,origin.AbsoluteUri);
            await WaitForAsync("document.querySelector('input[name=username]')","PC kedua login UI and static assets");
            string assetsLoaded=await view.CoreWebView2.ExecuteScriptAsync("!!globalThis.KCSellingModel && typeof KCMedia!=='undefined' && !!document.querySelector('.brand-mark')?.naturalWidth");
            if(assetsLoaded!="true") throw new Exception("Secondary entry did not load shared shop assets");
            // The password is still a JSON string literal with its quotes, so concatenating it
            // yields valid JavaScript.
            await view.CoreWebView2.ExecuteScriptAsync("document.querySelector('[name=username]').value='cashier-pc2';document.querySelector('[name=password]').value="+password+";document.querySelector('form').requestSubmit()");
            await WaitForAsync("document.body.innerText.includes('PC2-SIM')","real PC kedua app login and shared inventory");
            // A relative fetch resolves against the gateway origin. The probe becomes true only if
            // that session is authenticated as cashier-pc2.
            await view.CoreWebView2.ExecuteScriptAsync("window.probe=null;fetch('/api/session').then(r=>r.json()).then(x=>window.probe=x.authenticated&&x.user.username==='cashier-pc2').catch(()=>window.probe=false)");
            await WaitForAsync("window.probe===true","absolute API redirects preserve the PC kedua session");
            steps.Add("WebView loaded PC kedua through the gateway with Mobile disabled, signed in, read inventory and retained its own cookie on absolute requests");
            FinishTest(true,null);
        }
    }
}
