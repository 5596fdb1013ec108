<?xml version="1.0" encoding="utf-8"?>
<!-- WordOpenXML to a Silverlight StackPanel of TextBlocks; pictures and shapes stand between them. -->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
    xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"
    xmlns:Synergist="clr-namespace:Synergist;assembly=PreviewSilverlight"
    exclude-result-prefixes="w">
  <xsl:include href="Common.xsl"/>
  <xsl:output method="xml" indent="yes" omit-xml-declaration="yes"/>

  <xsl:template match="/">
    <StackPanel>
      <xsl:apply-templates select="$body/w:p | $body/w:tbl"/>
    </StackPanel>
  </xsl:template>

  <xsl:template match="w:p">
    <TextBlock Synergist:Text.IgnoreWhiteSpace="True">
      <xsl:if test="w:pPr/w:numPr">
        <Run>
          <xsl:attribute name="Text"><xsl:call-template name="marker"/></xsl:attribute>
        </Run>
      </xsl:if>
      <xsl:apply-templates select="w:r/w:t | w:r/w:br | w:hyperlink/w:r/w:t | w:hyperlink/w:r/w:br"/>
    </TextBlock>
    <xsl:apply-templates select="w:r/w:drawing | w:r/w:pict | w:hyperlink/w:r/w:drawing"/>
  </xsl:template>

  <!-- A row is a TextBlock, its cells parted by tabs. -->
  <xsl:template match="w:tbl">
    <xsl:for-each select="w:tr">
      <TextBlock Synergist:Text.IgnoreWhiteSpace="True">
        <xsl:for-each select="w:tc">
          <xsl:if test="position() &gt; 1">
            <Run Text="&#9;"/>
          </xsl:if>
          <xsl:apply-templates select="w:p/w:r/w:t | w:p/w:r/w:br"/>
        </xsl:for-each>
      </TextBlock>
    </xsl:for-each>
  </xsl:template>

  <xsl:template name="inline">
    <xsl:param name="content"/>
    <xsl:copy-of select="$content"/>
  </xsl:template>

  <xsl:template name="shadow">
    <xsl:param name="owner"/>
    <xsl:param name="depth"/>
    <xsl:param name="angle"/>
    <xsl:element name="{$owner}.Effect">
      <DropShadowEffect ShadowDepth="{$depth}" Direction="{$angle}"/>
    </xsl:element>
  </xsl:template>
</xsl:stylesheet>
