<?xml version="1.0" encoding="utf-8"?>
<!-- What the three stylesheets share: the parts of the WordOpenXML package, runs, breaks,
     pictures, VML shapes and list markers. Each including stylesheet defines the named templates
     "inline" (how a picture or shape stands among text) and "shadow" (the shadow effect). -->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
    xmlns:pkg="http://schemas.microsoft.com/office/2006/xmlPackage"
    xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"
    xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"
    xmlns:rel="http://schemas.openxmlformats.org/package/2006/relationships"
    xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main"
    xmlns:wp="http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing"
    xmlns:v="urn:schemas-microsoft-com:vml"
    xmlns:imaging="http://blogs.msdn.com/synergist/imaging"
    xmlns:utilities="urn:utilities"
    exclude-result-prefixes="pkg w r rel a wp v imaging utilities">

  <xsl:variable name="parts" select="/pkg:package/pkg:part"/>
  <xsl:variable name="body" select="$parts[@pkg:name = '/word/document.xml']/pkg:xmlData/w:document/w:body"/>
  <xsl:variable name="rels" select="$parts[@pkg:name = '/word/_rels/document.xml.rels']/pkg:xmlData/rel:Relationships/rel:Relationship"/>
  <xsl:variable name="numbering" select="$parts[@pkg:name = '/word/numbering.xml']/pkg:xmlData/w:numbering"/>

  <xsl:template match="w:r">
    <xsl:apply-templates select="w:t | w:br | w:drawing | w:pict"/>
  </xsl:template>

  <xsl:template match="w:t">
    <Run Text="{utilities:CleanXaml(string(.))}">
      <xsl:apply-templates select="../w:rPr"/>
    </Run>
  </xsl:template>

  <xsl:template match="w:br">
    <LineBreak/>
  </xsl:template>

  <xsl:template match="w:rPr">
    <xsl:if test="w:b[not(@w:val = '0' or @w:val = 'false')]">
      <xsl:attribute name="FontWeight">Bold</xsl:attribute>
    </xsl:if>
    <xsl:if test="w:i[not(@w:val = '0' or @w:val = 'false')]">
      <xsl:attribute name="FontStyle">Italic</xsl:attribute>
    </xsl:if>
    <xsl:if test="w:u[not(@w:val = 'none')]">
      <xsl:attribute name="TextDecorations">Underline</xsl:attribute>
    </xsl:if>
    <!-- Half-points to pixels. -->
    <xsl:if test="w:sz">
      <xsl:attribute name="FontSize"><xsl:value-of select="w:sz/@w:val * 2 div 3"/></xsl:attribute>
    </xsl:if>
    <xsl:if test="w:color[@w:val != 'auto']">
      <xsl:attribute name="Foreground"><xsl:value-of select="concat('#', w:color/@w:val)"/></xsl:attribute>
    </xsl:if>
  </xsl:template>

  <!-- A linked picture is copied, an embedded one saved from its part; an empty source means no image. -->
  <xsl:template match="w:drawing">
    <xsl:variable name="blip" select=".//a:blip"/>
    <xsl:variable name="link" select="$rels[@Id = $blip/@r:link]"/>
    <xsl:variable name="embed" select="$rels[@Id = $blip/@r:embed]"/>
    <xsl:variable name="source">
      <xsl:choose>
        <xsl:when test="$link">
          <xsl:value-of select="imaging:CopyImage(string($link/@Target))"/>
        </xsl:when>
        <xsl:when test="$embed">
          <xsl:value-of select="imaging:SaveImage(string($embed/@Target), string($parts[@pkg:name = concat('/word/', $embed/@Target)]/pkg:binaryData))"/>
        </xsl:when>
      </xsl:choose>
    </xsl:variable>
    <xsl:if test="string($source) != ''">
      <xsl:call-template name="inline">
        <xsl:with-param name="content">
          <Image Source="{$source}">
            <xsl:for-each select=".//wp:extent">
              <xsl:attribute name="Width"><xsl:value-of select="@cx div 9525"/></xsl:attribute>
              <xsl:attribute name="Height"><xsl:value-of select="@cy div 9525"/></xsl:attribute>
            </xsl:for-each>
          </Image>
        </xsl:with-param>
      </xsl:call-template>
    </xsl:if>
  </xsl:template>

  <xsl:template match="w:pict">
    <xsl:apply-templates select="v:roundrect | v:shape[@path]"/>
  </xsl:template>

  <xsl:template match="v:roundrect">
    <xsl:variable name="width"><xsl:call-template name="style"><xsl:with-param name="name" select="'width'"/></xsl:call-template></xsl:variable>
    <xsl:variable name="height"><xsl:call-template name="style"><xsl:with-param name="name" select="'height'"/></xsl:call-template></xsl:variable>
    <xsl:variable name="arcsize">
      <xsl:value-of select="@arcsize"/>
      <xsl:if test="not(@arcsize)">0.2</xsl:if>
    </xsl:variable>
    <xsl:call-template name="inline">
      <xsl:with-param name="content">
        <Border CornerRadius="{utilities:CornerRadius(string($arcsize), string($width), string($height))}" BorderBrush="Black" BorderThickness="1">
          <xsl:call-template name="size">
            <xsl:with-param name="width" select="$width"/>
            <xsl:with-param name="height" select="$height"/>
          </xsl:call-template>
          <xsl:if test="starts-with(@fillcolor, '#')">
            <xsl:attribute name="Background"><xsl:value-of select="@fillcolor"/></xsl:attribute>
          </xsl:if>
          <xsl:call-template name="effect">
            <xsl:with-param name="owner" select="'Border'"/>
          </xsl:call-template>
          <TextBlock Text="{utilities:CleanXaml(string(v:textbox))}"/>
        </Border>
      </xsl:with-param>
    </xsl:call-template>
  </xsl:template>

  <xsl:template match="v:shape">
    <xsl:variable name="data" select="utilities:GetPathData(string(@path))"/>
    <xsl:if test="$data != ''">
      <xsl:call-template name="inline">
        <xsl:with-param name="content">
          <Path Data="{$data}" Stroke="Black" Stretch="Fill">
            <xsl:call-template name="size">
              <xsl:with-param name="width"><xsl:call-template name="style"><xsl:with-param name="name" select="'width'"/></xsl:call-template></xsl:with-param>
              <xsl:with-param name="height"><xsl:call-template name="style"><xsl:with-param name="name" select="'height'"/></xsl:call-template></xsl:with-param>
            </xsl:call-template>
            <xsl:call-template name="effect">
              <xsl:with-param name="owner" select="'Path'"/>
            </xsl:call-template>
          </Path>
        </xsl:with-param>
      </xsl:call-template>
    </xsl:if>
  </xsl:template>

  <!-- The shadow's offset, 2pt,2pt unless given, as depth and angle. -->
  <xsl:template name="effect">
    <xsl:param name="owner"/>
    <xsl:variable name="shadow" select="v:shadow[@on = 't' or @on = 'true']"/>
    <xsl:if test="$shadow">
      <xsl:variable name="offset">
        <xsl:value-of select="$shadow/@offset"/>
        <xsl:if test="not($shadow/@offset)">2pt,2pt</xsl:if>
      </xsl:variable>
      <xsl:call-template name="shadow">
        <xsl:with-param name="owner" select="$owner"/>
        <xsl:with-param name="depth" select="utilities:GetLength(string($offset))"/>
        <xsl:with-param name="angle" select="utilities:GetAngle(string($offset))"/>
      </xsl:call-template>
    </xsl:if>
  </xsl:template>

  <!-- A value of the shape's style, e.g. "100pt" for width. -->
  <xsl:template name="style">
    <xsl:param name="name"/>
    <xsl:value-of select="substring-before(concat(substring-after(concat(';', translate(@style, ' ', '')), concat(';', $name, ':')), ';'), ';')"/>
  </xsl:template>

  <!-- Width and Height in pixels from points, or from twentieths of a point when bare. -->
  <xsl:template name="size">
    <xsl:param name="width"/>
    <xsl:param name="height"/>
    <xsl:if test="contains($width, 'pt')">
      <xsl:attribute name="Width"><xsl:value-of select="substring-before($width, 'pt') * 4 div 3"/></xsl:attribute>
    </xsl:if>
    <xsl:if test="number($width) = number($width)">
      <xsl:attribute name="Width"><xsl:value-of select="$width div 15"/></xsl:attribute>
    </xsl:if>
    <xsl:if test="contains($height, 'pt')">
      <xsl:attribute name="Height"><xsl:value-of select="substring-before($height, 'pt') * 4 div 3"/></xsl:attribute>
    </xsl:if>
    <xsl:if test="number($height) = number($height)">
      <xsl:attribute name="Height"><xsl:value-of select="$height div 15"/></xsl:attribute>
    </xsl:if>
  </xsl:template>

  <!-- The level format of a list paragraph, e.g. "bullet" or "decimal". -->
  <xsl:template name="numFmt">
    <xsl:variable name="numPr" select="w:pPr/w:numPr"/>
    <xsl:variable name="num" select="$numbering/w:num[@w:numId = $numPr/w:numId/@w:val]"/>
    <xsl:value-of select="$numbering/w:abstractNum[@w:abstractNumId = $num/w:abstractNumId/@w:val]/w:lvl[@w:ilvl = number(concat('0', $numPr/w:ilvl/@w:val))]/w:numFmt/@w:val"/>
  </xsl:template>

  <!-- The prefix of a list paragraph where lists are plain text: a bullet or its number. -->
  <xsl:template name="marker">
    <xsl:variable name="numFmt"><xsl:call-template name="numFmt"/></xsl:variable>
    <xsl:choose>
      <xsl:when test="$numFmt = 'bullet'">&#8226; </xsl:when>
      <xsl:otherwise>
        <xsl:value-of select="count(preceding-sibling::w:p[w:pPr/w:numPr/w:numId/@w:val = current()/w:pPr/w:numPr/w:numId/@w:val]) + 1"/>
        <xsl:text>. </xsl:text>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
