<%@ Page Language="C#" AutoEventWireup="true" Inherits="api_uc" %>
