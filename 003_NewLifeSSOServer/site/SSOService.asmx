<%@ WebService Language="C#" Class="NewLife.SSOServer.SSOService" %>
